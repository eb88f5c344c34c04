/*
 * Holds one queued Twitter API call. TwitterSDK reads its method, path and parameters to send it,
 * then sets status together with response or error when the plugin answers.
 */
using UnityEngine;
using System.Collections.Generic;

public class TwitterSDKRequest
{
	public enum Status {
		InProgress,
		Successful,
		Failed,
	}		
	
	public Status status { get; internal set; }
	public object response { get; internal set; }
	public string error { get; internal set; }

	internal readonly string methodType;
	internal readonly string path;
	internal readonly Dictionary<string,string> parameters;

	public TwitterSDKRequest(string methodType, string path, Dictionary<string,string> parameters) {
		this.methodType = methodType;
		this.path = path;
		this.parameters = parameters;
		this.status = Status.InProgress;
	}
}
