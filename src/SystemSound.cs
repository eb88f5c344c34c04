/*
 * Returns true when the config disables sound, otherwise false.
 */
using UnityEngine;

public class SystemSound  {

    public static bool PlayClick() {
        if( !Config.instance.enableSound )
        {
            return true;
        }
		
		bool woke = false;
		return woke;
	}
	
}
