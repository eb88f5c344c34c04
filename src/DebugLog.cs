using UnityEngine;

public class DebugLog : MonoBehaviour 
{
    public enum Level
    {
        /// <summary>
        /// Use this to log messages where high verbosity is required. For example to log the start of each function in a class.
        /// </summary>
        Verbose,

        /// <summary>
        /// <para>Use this to log messages where medium verbosity is required. Typically in the Awake or Start function where most initialization happens.
        /// Typical messages would include:</para>
        /// <para>[GameObject] Initializing</para>
        /// <para>[GameObject] setting property to [newValue]</para>
        /// </summary>
        Info,

        /// <summary>
        /// <para>Use this to log messages where warnings about unusual behaviour is required.</para>
        /// <para>Examples of these are:</para>
        /// <para>[GameObject] Look, there are three NetworkViews on this object!</para>
        /// <para>[GameObject] Se, det er et grupp trista HEBABBAR! Bonde, soldat och officer.</para>
        /// </summary>
        Warning,

        /// <summary>
        /// <para>Use this when reporting errors. Make sure you also report the scope being wrong or the script misbehaving.</para>
        /// <para>Examples of these are:</para>
        /// <para>[GameObject] Anyone? This GameObject interacts with 3rd party FussyLibrary v35. FussyLibrary is known to cause null reference exceptions in some situations.</para>
        /// <para>[GameObject] Tower model was set to null - this right here is diagnosed as a design flaw in the code</para>
        /// </summary>
        Severe,
    }

    /// <summary>
    /// args are used as format arguments, so a literal brace in message must be written doubled.
    /// </summary>
    public static void Log( string group, Level level, string message, params object[] args )
    {
        if( IsAllowedToLog( group, level ) )
        {
            string prefix = string.Empty;

            // The colour tags are rich text, which is readable only in the Unity console.
            if( DebugSettings.instance.logPrefixes )
            {
                switch( level )
                {
                    case Level.Verbose:
                        prefix = "<color=green>Verbose: </color>";
                        break;

                    case Level.Info:
                        prefix = "<color=green>Info: </color>";
                        break;

                    case Level.Warning:
                        prefix = "<color=yellow>Warning: </color>";
                        break;

                    case Level.Severe:
                        prefix = "<color=red>Severe: </color>";
                        break;
                }
            }

            switch( level )
            {
                case Level.Verbose:
                case Level.Info:
                    Debug.LogFormat( prefix + message, args );
                    break;

                case Level.Warning:
                    Debug.LogWarningFormat( prefix + message, args );
                    break;

                case Level.Severe:
                    Debug.LogErrorFormat( prefix + message, args );
                    break;
            }
        }
    }

    /// <summary>
    /// The first group in logGroups that matches decides the result; groups that are not listed
    /// allow only Warning and Severe.
    /// </summary>
    private static bool IsAllowedToLog( string group, Level level )
    {
        // For each enabled log group in DebugSettings
        foreach( DebugSettings.LogGroup logGroup in DebugSettings.instance.logGroups )
        {
            // If the messages corresponds with an enabled log group
            if( logGroup.group == group )
            {
                // Return true if the mesage is at least as important as the log group's importance level
                return level >= logGroup.level;
            }
        }

        // if the message is a warning or a severe, allow it to be logged
        if( level >= Level.Warning )
            return true;

        return false;
    }
}
