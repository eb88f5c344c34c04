/*
 * Turns Twitter API calls into queued requests and hands each result to a caller's delegate when
 * polled. SendRequest adds the API version to the path, starts the call through
 * TwitterSDK.PerformRequest and queues a wrapper that pairs the SDK request with the delegate.
 * Each Poll looks only at the oldest wrapper. Once its SDK request leaves InProgress, the wrapper
 * checks the response, calls the delegate and is dequeued, so results reach callers in the order
 * the requests were sent.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Drasania.Net {
	public class TwitterRequestHandler : Pollable
	{
		public enum ErrorCode {
			RateLimitExceeded = 88,
		}

		/// <summary>
		/// On success, dictionary or list holds the parsed response, whichever its type matches,
		/// and the other is null. On failure both are null and error describes the problem;
		/// errorCode is set only when an error entry from Twitter could be read.
		/// </summary>
		public delegate void TwitterResponseDelegate(bool success, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode);

		readonly static string twitterApiVersion = "1.1";

		class TwitterRequest {
			readonly TwitterSDKRequest request;
			readonly TwitterResponseDelegate responseDelegate;

			public TwitterRequest(TwitterSDKRequest request, TwitterResponseDelegate responseDelegate) {
				this.request = request;
				this.responseDelegate = responseDelegate;
			}

			public bool IsDone() {
				// A wrapper with no SDK request counts as done, so the handler's Poll drops it
				// without calling the delegate.
				return request == null || request.status != TwitterSDKRequest.Status.InProgress;
			}

			public void Poll() {
				if (request == null) {
					return;
				}
				switch (request.status) {
				case TwitterSDKRequest.Status.Successful:
					OnSuccess();
					break;
				case TwitterSDKRequest.Status.Failed:
					OnFailure();
					break;
				}
			}

			private void OnSuccess() {
				var response = request.response;
				string errorMessage;
				int? errorCode;
				if (ValidateTwitterResponse(response, out errorMessage, out errorCode)) {
					if (responseDelegate != null) {
						responseDelegate(
							success: true,
							dictionary: response as IDictionary<string, object>,
							list: response as IList<object>,
							error: null,
							errorCode: null);
					}
				} else {
					Debug.LogWarning("Error in Twitter response path=" + request.path + " error=" + errorMessage);
					if (responseDelegate != null) {
						responseDelegate(success: false, dictionary: null, list: null, error: errorMessage, errorCode: errorCode);
					}
				}
			}

			private void OnFailure() {
				var error = request.error;
				if (responseDelegate != null) {
					responseDelegate(success: false, dictionary: null, list: null, error: error, errorCode: null);
				}
			}

			/// <summary>
			/// A dictionary is a success unless it has an "errors" key, a list is always a success,
			/// and anything else, null included, fails. With several error entries the last one's
			/// code and message remain. An empty errors list fails with a null message and code.
			/// </summary>
			private bool ValidateTwitterResponse(object response, out string errorMessage, out int? errorCode) {
				errorMessage = null;
				errorCode = null;

				if (response is IDictionary<string, object>) {
					var statusNode = response as IDictionary<string, object>;
					if (!statusNode.ContainsKey("errors")) {
						return true;
					} else {
						try {
							var errors = (IList<object>) statusNode["errors"];
							for (var i = 0; i < errors.Count; i++) {
								var error = (IDictionary<string, object>) errors[i];
								// Unboxing needs the value to be exactly a boxed long. Any other
								// type, a missing key or a wrongly shaped entry throws into the
								// catch below, whose message carries the serialized response.
								errorCode = (int) (long) error["code"];
								errorMessage = "Twitter error " + errorCode + ": " + error["message"];
							}
						} catch (Exception e) {
							errorMessage = "Invalid Twitter error format: " + e + " json=" + JSON.Serialize(statusNode);
						}

						return false;
					}
				} else if (response is IList<object>) {
					return true;
				} else {
					errorMessage = "Twitter response is not a dictionary or list. Response=" + response + ".";
					return false;
				}
			}
		}

		Queue<TwitterRequest> requestQueue = new Queue<TwitterRequest>();

		public TwitterRequestHandler() {

		}

		/// <summary>
		/// Example: "statuses/home_timeline.json" and "/statuses/home_timeline.json" both become
		/// "/1.1/statuses/home_timeline.json". Any method other than POST is sent as "get". The SDK
		/// request is queued in TwitterSDK at once, but the delegate only runs from later Poll
		/// calls.
		/// </summary>
		public void SendRequest(HTTPRequestHandler.Method method, string path, Dictionary<string, string> parameters, TwitterResponseDelegate onFinish) {
			if (path.StartsWith("/")) {
				path = "/" + twitterApiVersion + path;
			} else {
				path = "/" + twitterApiVersion + "/" + path;
			}

			var methodType = method == HTTPRequestHandler.Method.POST ? "post" : "get";
			var sdkRequest = TwitterSDK.PerformRequest(methodType, path, parameters);
			var request = new TwitterRequest(sdkRequest, onFinish);
			requestQueue.Enqueue(request);
		}

		/// <summary>
		/// Only the head wrapper is checked, so at most one delegate runs per call and finished
		/// requests behind it wait their turn.
		/// </summary>
		public void Poll() {
			if (requestQueue.Count == 0) {
				return;
			}

			var request = requestQueue.Peek();
			request.Poll();
			if (request.IsDone()) {
				requestQueue.Dequeue();
			}
		}
	}
}
