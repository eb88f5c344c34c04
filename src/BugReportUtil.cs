using System;
using System.Collections.Generic;
using System.Diagnostics;
using Drasania.Net;
using UnityEngine;

public static class BugReportUtil
{
    private const bool shouldReportToUnityPerfFromEditor = false;

    public static void SendReport( string id, string message, StackTrace trace, string returnEmail = null )
    {
        string stackTrace = trace.ToString();

        SendReport( id, message, stackTrace, returnEmail );
    }

    public static void SendReport( string id, string message, Exception exception, string returnEmail = null )
    {
        string stackTrace = exception.ToString();

        SendReport( id, message, stackTrace, returnEmail );
    }

    private static void SendReport( string id, string message, string stackTrace, string returnEmail )
    {
        message = FormatMessage( message );

        string report = message + "\n" + stackTrace;
        SendReport( id, report, returnEmail );

        SendToUnityPerf( message, stackTrace );
    }

    private static string FormatMessage( string message )
    {
        message = message.Replace( "\\n", "\n" );
        message = message.Replace( "\\r", "\r" );
        message = message.Replace( "\\t", "\t" );
        message = message.Replace( "\\\"", "\"" );

        return message;
    }

    private static HashSet<string> reportedVariables = new HashSet<string>();

    public static void ReportIfNull( object obj, string variableName )
    {
        if( obj == null && !reportedVariables.Contains( variableName ) )
        {
            StackTrace trace = new StackTrace( 1, true );
            SendToUnityPerf( "Variable " + variableName + " is null", trace.ToString() );

            reportedVariables.Add( variableName );
        }
    }

    public static Dictionary<string, object> BuildBugReportParameters( string id, string message, string returnEmail = null )
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["id"] = id;
        data["message"] = message;
        data["returnEmail"] = returnEmail;

        var configure = false;

        #if CONFIGURE
        configure = true;
        #endif

        string config = configure ? "configure" : "release";
        data["config"] = config;

        if( TurboNet.instance.IsAuthenticated() )
        {
            data["userId"] = TurboNet.instance.user.userId;
            data["username"] = TurboNet.instance.user.username;
            data["name"] = TurboNet.instance.user.name;
        }

        data["version"] = Game.version;
        data["androidVersionCode"] = Game.androidVersionCode;
        
        data["deviceModel"] = SystemInfo.deviceModel;
        data["operatingSystem"] = SystemInfo.operatingSystem;

        data["screen"] = Screen.width + "x" + Screen.height + " (" + Platform.dpi + " dpi)";
        data["qualityLevel"] = QualitySettings.names[QualitySettings.GetQualityLevel()];

        data["graphicsShaderLevel"] = SystemInfo.graphicsShaderLevel.ToString();
        data["graphicsDeviceName"] = SystemInfo.graphicsDeviceName;
        data["graphicsDeviceID"] = SystemInfo.graphicsDeviceID.ToString();
        data["graphicsDeviceVendor"] = SystemInfo.graphicsDeviceVendor;
        data["graphicsDeviceVendorID"] = SystemInfo.graphicsDeviceVendorID.ToString();
        data["graphicsDeviceVersion"] = SystemInfo.graphicsDeviceVersion;
        data["graphicsMemorySize"] = SystemInfo.graphicsMemorySize.ToString();
        data["maxTextureSize"] = SystemInfo.maxTextureSize.ToString();

        data["npotSupport"] = SystemInfo.npotSupport.ToString();
        data["processorCount"] = SystemInfo.processorCount.ToString();
        data["processorType"] = SystemInfo.processorType;
        data["supportedRenderTargetCount"] = SystemInfo.supportedRenderTargetCount.ToString();
        data["supportsAccelerometer"] = SystemInfo.supportsAccelerometer.ToString();
        data["supportsComputeShaders"] = SystemInfo.supportsComputeShaders.ToString();
        data["supportsGyroscope"] = SystemInfo.supportsGyroscope.ToString();
        data["supportsImageEffects"] = SystemInfo.supportsImageEffects.ToString();
        data["supportsInstancing"] = SystemInfo.supportsInstancing.ToString();
        data["supportsLocationService"] = SystemInfo.supportsLocationService.ToString();
        data["supportsRenderToCubemap"] = SystemInfo.supportsRenderToCubemap.ToString();
        data["supportsShadows"] = SystemInfo.supportsShadows.ToString();
        data["supportsSparseTextures"] = SystemInfo.supportsSparseTextures.ToString();
        data["supportsVibration"] = SystemInfo.supportsVibration.ToString();
        data["systemMemorySize"] = SystemInfo.systemMemorySize.ToString();

        return data;
    }
    
    private static void SendReport( string id, string message, string returnEmail = null )
    {
        if( GameABTests.GetSendBugReportChance( id ) < UnityEngine.Random.Range( 0f, 1f ) ) return;
        
        Dictionary<string, object> data = BuildBugReportParameters( id, message, returnEmail );

        bool sendFromClient = true;
        
        if( sendFromClient )
        {
            Client client = TurboNet.instance.InstantiateClient();

            client.SendRequest( "sendbugreport", data, ( responseData, success, status ) =>
            {            
                TurboNet.instance.StopPollingClient( client );
            } );

            TurboNet.instance.PollClient( client );
        }
    }


    public static void ShowDefaultAlert()
    {
        string text = string.Empty;
        
        text += "Please close and restart the game. If the problem persists we recommend that you reinstall the game.\n\n";

        if( TurboNet.hasInstance && TurboNet.instance.IsAuthenticated() )
        {
            text += "All your progress is saved online and will be restored when logging in to the same account again.\n";
        }
        else
        {
            text += "All your progress will be saved online if you log in to our Multiplayer section. Please log in before reinstalling the game if you don't want to lose your progress.";
        }
        
        Alert.Show( "Oops! Something went wrong.", text, Alert.Type.Ok );
    }

    #region UNITY PERF ANALYTICS

    static bool logErrorsToUnityPerf = false;

    public static void SendToUnityPerf( string message, string stackTrace )
    {
        logErrorsToUnityPerf = true;

        if( message.StartsWith( "IOException: Disk full" ) )
        {
            message = "IOException: Disk full";
            stackTrace = string.Empty;
        }

        try
        {
        }
        catch( Exception exception )
        {
            UnityEngine.Debug.LogError( "couldn't send log info to Unity Perf: " + exception );
        }
        finally
        {
            logErrorsToUnityPerf = false;
        }
    }

    private static bool crashReportingInitialized = false;

    public static void InitializeCrashReporting()
    {
        if( crashReportingInitialized )
            return;

        if( Application.isEditor )
            return;

        string version = Game.version;

        crashReportingInitialized = true;
    }

    static void LogCallback( string logString, string stackTrace, LogType type )
    {
        if( type == LogType.Error || type == LogType.Exception )
        {
            if( logErrorsToUnityPerf )
            {
                SendToUnityPerf( logString, stackTrace );
            }
        }
    }

    #endregion
}
