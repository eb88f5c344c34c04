/*
 * Keeps a readable countdown text to an end time. It rebuilds the text through TimeUtil at most
 * about once a minute and stops updating once the end time has passed.
 */
using System;

public class Countdown
{
    DateTime m_endTime;
    DateTime lastUpdateTime = DateTime.MinValue;
    
    public Countdown( DateTime endTime )
    {
        // This constructor leaves text empty until the first Update. The other one computes it at
        // once.
        this.endTime = endTime;
        text = string.Empty;
    }
    
    public Countdown( DateTime endTime, DateTime now, string textIfPassedDate="" )
    {
        this.endTime = endTime;
        Update( now, textIfPassedDate );
    }
    
    public DateTime endTime
    {
        get{ return m_endTime; }
        
        set
        {
            // Clears hasExpired so Update resumes. lastUpdateTime is kept, so the new text appears
            // only once the 60-second throttle allows.
            hasExpired = false;
            m_endTime = value;
        }
    }

    public string text { get; private set; }

    public bool hasExpired { get; private set; }

    public bool Update( DateTime now, string textIfPassedDate = "" )
    {
        bool textChanged = false;
        
        if( hasExpired )
            return textChanged;

        // The first call always refreshes. After a refresh at 12:00:00, a call at 12:00:59 returns
        // false and one at 12:01:01 returns true.
        if( lastUpdateTime == DateTime.MinValue || ( now - lastUpdateTime ).TotalSeconds > 60 )
        {
            text = TimeUtil.TimeUntilDateText( now, endTime, textIfPassedDate );
            textChanged = true;

            if( now > endTime )
                hasExpired = true;
                
            lastUpdateTime = now;
        }
        
        return textChanged;
    }
}
