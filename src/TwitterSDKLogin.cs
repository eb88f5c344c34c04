/*
 * Carries one Twitter login's outcome from TwitterSDK to the callers, who Poll it until the result
 * fires their callbacks.
 */
using UnityEngine;
using Drasania.Net;

public class TwitterSDKLogin : Pollable {
	public delegate void OnSuccess();
	public delegate void OnCancel();
	public delegate void OnFailure(string errorMessage);

	internal OnSuccess onSuccess;
	internal OnCancel  onCancel;
	internal OnFailure onFailure;

	internal enum Status {
		InProgress,
		Successful,
		Failed
	}

	internal Status status;

	internal string error;

	/// <summary>
	/// Callbacks run at most once: after Successful or Failed all three are cleared, so later Polls
	/// return early. An error of "cancelled" or "canceled" goes to onCancel, and any other error to
	/// onFailure.
	/// </summary>
	public void Poll() {
		if (onSuccess == null && onCancel == null && onFailure == null) {
			return;
		}

		switch (status) {
		case Status.Successful:
			if (onSuccess != null) {
				onSuccess();
			}
			onSuccess = null;
			onCancel  = null;
			onFailure = null;
			break;
		case Status.Failed:
			if (error == "cancelled" || error == "canceled") {
				if (onCancel != null) {
					onCancel();
				}
			} else if (onFailure != null) {
				onFailure(error);
			}
			onSuccess = null;
			onCancel  = null;
			onFailure = null;
			break;
		}
	}
}
