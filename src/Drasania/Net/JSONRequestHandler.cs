using System;
using System.Collections.Generic;
using MiniJSON;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Request handler that sends requests through an HTTPRequestHandler, parses the JSON response
	/// and passes the result on to a delegate worker function.
	/// 
	/// Usage:
	///     1. Handler to be instantiated and given a delegate to return to.
	///     2. Handler to be polled from the MonoBehaviour.Update() loop until the request completes.
	/// </summary>
	public class JSONRequestHandler : Pollable
	{
		public delegate void JSONResponseDelegate(IDictionary<string, object> responseData, bool success);

		private readonly HTTPRequestHandler httpRequestHandler = new HTTPRequestHandler();
		private readonly string jsonFieldName;
		private readonly Dictionary<string, object> jsonInput;

		public JSONRequestHandler(string jsonFieldName = null)
		{
			this.jsonFieldName = jsonFieldName;
			jsonInput = new Dictionary<string, object>();
		}
		
		/// <summary>
		/// Make a request to an url.
		/// </summary>
		public void SendRequest(HTTPRequestHandler.Method method, string url, IDictionary<string, object> parameters,
		                        JSONResponseDelegate onFinish)
		{
			// Sends with an empty file list.
			SendRequestWithFiles(method, url, parameters, onFinish, new KeyValuePair<string, byte[]>[0]);
		}
		
		/// <summary>
		/// Make a request to an url, sending the given files along with it.
		/// </summary>
		public void SendRequestWithFiles(HTTPRequestHandler.Method method, string url, IDictionary<string, object> parameters,
		                        JSONResponseDelegate onFinish, params KeyValuePair<string, byte[]>[] files)
		{
			// jsonInput is reused for every request, so a new request replaces fields from the one
			// before.
			jsonInput.Clear();
			foreach (var file in files)
			{
				jsonInput[file.Key] = file.Value;
			}
			
			IDictionary<string, object> input = null;
			// GET sends the parameters as a query string. Files only go with POST.
			if (method == HTTPRequestHandler.Method.GET)
			{
				input = parameters;
			}
			else
			{
				if (jsonFieldName != null)
				{
					// Add a JSON field for the JSON string with other parameters, if any.
					jsonInput[jsonFieldName] = Json.Serialize(parameters);
                }
                else if (parameters != null)
                {
                    Debug.LogError("JsonFieldName is not specified, this JSONRequestHandler can only be used for requests without parameters");
                }

				input = jsonInput;
			}

			httpRequestHandler.SendRequest(method, url, input,
			                               delegate(IWWW www, bool success)
			{
				HTTPResponseHandler(onFinish, www, success);
			});
		}
				
		public void Poll()
		{
			httpRequestHandler.Poll();
		}
		
		// Delivers the JSON dictionary, or a dictionary with an "error" property containing an error message.
		private static void HTTPResponseHandler(JSONResponseDelegate jsonHandler, IWWW www, bool success)
		{
			IDictionary<string, object> returns;
			
			if (success)
			{
				try
				{
					// Replace typographic quotes with plain quotes before parsing.
					string text = www.text.Replace('‘', '\'').Replace('’', '\'').Replace('“', '"').Replace('”', '"');
					returns = Json.Deserialize(text) as IDictionary<string, object>;
				}
				catch (Exception e)
				{
					Debug.LogError("Could not parse JSON due to \"" + e + "\": " + www.text);
					returns = null;
				}

				// A body that is not a JSON object (for example an array) also ends up here.
				// success still stays true, with an "error" entry.
				if (returns == null)
				{
					Debug.LogError("Bad JSON: " + www.text);
					returns = new Dictionary<string, object>();
					returns["error"] = "Bad JSON";
				}
			}
			else
			{
				// The "error" entry is the only content on failure.
				returns = new Dictionary<string, object>();
				returns["error"] = www.error;
			}
		
			jsonHandler.Invoke(returns, success);
		}
    }
}
