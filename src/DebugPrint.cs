/*
 * An empty print method whose calls are compiled in only when TURBO_DEBUG or TURBO_TEST is
 * defined.
 */
using System.Diagnostics;

public class DebugPrint : UnityEngine.MonoBehaviour
{
    [Conditional( "TURBO_DEBUG" )]
    [Conditional( "TURBO_TEST" )]
    public static void Print( object obj )
    {
    }
}
