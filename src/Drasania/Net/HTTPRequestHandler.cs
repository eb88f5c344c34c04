using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Simple request handler that performs HTTP GET or POST requests and passes the result on to a
	/// delegate worker function.
	/// 
	/// Usage:
	///     1. Handler to be instantiated and given a delegate to return to.
	///     2. Handler to be polled from the MonoBehaviour.Update() loop until the request completes.
	/// </summary>
	public class HTTPRequestHandler : Pollable
	{
		public enum Method { GET, POST }
		public delegate void HTTPResponseDelegate(IWWW www, bool success);

		/// <summary>
		/// Set through SetWWWType so tests can swap in a fake IWWW type. The type must have
		/// (string) and (string, WWWForm) constructors.
		/// </summary>
		private static Type wwwType = typeof(RealWWW);
		private readonly List<RequestData> outstandingRequests = new List<RequestData>();
		
		private class RequestData
		{
			public RequestData(IWWW www, HTTPResponseDelegate onFinish)
			{
                this.www = www;
                this.onFinish = onFinish;
            }

            public IWWW www { get; private set; }
			public HTTPResponseDelegate onFinish { get; private set; }
		}
		
		public static IWWW latestWww { get; private set; }
		public static Dictionary<string, object> latestParameters { get; private set; }
		
		/// <summary>
		/// Make a request to an url. A GET request with binary data is not sent.
		/// </summary>
		/// <param name="url">The url to request.</param>
		/// <param name="parameters">The parameters to send with the request.</param>
		/// <param name="onFinish">Callback delegate when the request completes (success or failure).</param>
		/// <param name="method">The type of request (GET or POST).</param>
		/// <param name="ignoreCache">If true, a random value will be added to make the request bypass server caching.</param>
		public void SendRequest(Method method, string url, IDictionary<string, object> parameters,
		                        HTTPResponseDelegate onFinish, bool ignoreCache = false)
		{
			IWWW www;

			string ignoreCacheKey = null;
			string ignoreCacheValue = null;
			if (ignoreCache)
			{
				// Both the key and the value are three digits from 100 to 999, for example
				// "cb482=731".
				ignoreCacheKey = "cb" + UnityEngine.Random.Range(100, 999);
				ignoreCacheValue = "" + UnityEngine.Random.Range(100, 999);
			}
			
			if (method == Method.GET)
			{
				try
				{
					if (!ignoreCache)
					{
						// AppendQueryString throws ArgumentException for byte[] values. The
						// request is then dropped, and onFinish is never called.
						www = InstantiateWWW(AppendQueryString(url, parameters));
					}
					else
					{
						string param = "?";
						
						if (url.Contains("?"))
						{
							param = "&";
						}
						
						www = InstantiateWWW(AppendQueryString(url + param + ignoreCacheKey + "=" + ignoreCacheValue, parameters));
					}
				}
				catch (ArgumentException e)
				{
					DebugLog.Log("httprequest", DebugLog.Level.Severe, "Request was not sent due to: " + e.Message);
					return;
				}
			}
			else
			{
				WWWForm form = new WWWForm();
				if (parameters != null)
				{
					foreach (KeyValuePair<string, object> pair in parameters)
					{
						// Null values are left out of the form instead of being sent as empty
						// fields.
						if (pair.Value == null)
						{
							continue;
						}
						
						if (pair.Value is byte[])
						{
							form.AddBinaryData(pair.Key, (byte[])pair.Value);
						}
						else
						{
							form.AddField(pair.Key, pair.Value.ToString());
						}
					}
				}
				
				if (ignoreCache)
				{
					form.AddField(ignoreCacheKey, ignoreCacheValue);
				}
				
				www = InstantiateWWW(url, form);
			}
			
			latestWww = www;
			outstandingRequests.Add(new RequestData(www, onFinish));
			// Parameters are recorded only for fake WWW types, so tests can inspect them.
			if (wwwType != typeof(RealWWW) && parameters != null)
			{
				latestParameters = new Dictionary<string, object>(parameters);
			}
		}

		public void Poll()
		{
			// The loop runs backwards so RemoveAt does not skip entries. The break means at most
			// one finished request is delivered per Poll.
			for (int i = outstandingRequests.Count - 1; i >= 0; i--)
			{
				RequestData data = outstandingRequests[i];
				IWWW www = data.www;

				if (www.isDone)
				{
					outstandingRequests.RemoveAt(i);
					// A null or empty error is success, whatever the status code.
					bool success = string.IsNullOrEmpty(www.error);
					if (!success)
					{
						DebugLog.Log("httprequest", DebugLog.Level.Warning, www.url + ": " + www.error);
					}

					data.onFinish(www, success);
					break;
				}
			}
		}
		
		public static void SetWWWType(Type wwwType)
		{
			if (wwwType == null || wwwType == typeof(RealWWW))
			{
				HTTPRequestHandler.wwwType = typeof(RealWWW);
			}
			else
			{
				HTTPRequestHandler.wwwType = wwwType;				
			}
			
			latestWww = null;
		}
		
		// Instantiates an IWWW of the currently set type, so that tests can provide custom
		// server output instead of a real request.
		private static IWWW InstantiateWWW(string url, WWWForm wwwForm = null)
		{
			Type givenType = wwwType;

			IWWW returns;
			if (wwwForm == null)
			{
				ConstructorInfo wwwConstructor = wwwType.GetConstructor(new Type[]{typeof(string)});
				returns = (IWWW)wwwConstructor.Invoke(new object[]{ url });
			}
			else
			{
				ConstructorInfo wwwConstructor =
                    wwwType.GetConstructor(new Type[] { typeof(string), typeof(WWWForm) });
				returns = (IWWW)wwwConstructor.Invoke(new object[]{ url, wwwForm });
			}
			
			if (wwwType != givenType)
			{
				wwwType = givenType;
			}
			
			return returns;
		}

		private static string AppendQueryString(string url, IDictionary<string, object> dict)
		{
			// Only the base URL is escaped here. Keys and values are escaped on their own below,
			// and null values are left out.
			url = Uri.EscapeUriString(url);

			// No query string attachments to append
            if (dict == null || dict.Count == 0)
            {
				return url;
			}

			StringBuilder sb = new StringBuilder(url);

			if (url.Contains("?"))
			{
				sb.Append("&");
			}
			else
			{
				sb.Append("?");
			}

			int index = 0;
			bool isLastKey = false;
            foreach (KeyValuePair<string, object> kvPair in dict)
            {
				// The last pair gets no trailing '&'. For example, {a:1,b:2} becomes "?a=1&b=2".
				if (index == dict.Count - 1)
				{
					isLastKey = true;
				}
		
				// Binary data and query strings do not mix
				if (kvPair.Value is Byte[])
				{
					throw new ArgumentException("Cannot send binary data in GET request");
				}

				if (kvPair.Value == null)
				{
					index++;
					continue;
				}

				if (isLastKey)
				{
					sb.AppendFormat("{0}={1}", 
						Uri.EscapeDataString(kvPair.Key),
						Uri.EscapeDataString(kvPair.Value.ToString()));
				}
				else
				{
					sb.AppendFormat("{0}={1}&", 
						Uri.EscapeDataString(kvPair.Key),
						Uri.EscapeDataString(kvPair.Value.ToString()));
				}
				
				index++;
			}
					
			return sb.ToString();
		}
    }
}
