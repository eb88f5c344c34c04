using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// TestingWWW. An IWWW whose fields can be set freely, so that tests can fake the values
	/// returned by the server and check how HTTPRequestHandler handles unexpected results.
	/// </summary>
	public class TestingWWW : IWWW
	{
		// Inner fields of IWWW classes
		private string m_text;
		private string m_error;
		private string m_url;
		private bool m_isDone;
		private byte[] m_bytes;
		private Dictionary<string, string> m_responseHeaders;
		
		/// <summary>
		/// Both constructors must exist because InstantiateWWW calls them by reflection. The form
		/// is ignored.
		/// </summary>
		public TestingWWW(string url, WWWForm wwwForm)
		{
			// Fields with default values
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
			// The fake starts as a 200 response that is not done, so tests must set isDone, and
			// text or error.
			responseHeaders["STATUS"] = "200 OK";
		}
		
		public TestingWWW(string url)
		{
			// Fields with default values
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
			responseHeaders["STATUS"] = "200 OK";
		}

		public string text { get { return m_text; } set { m_text = value; } }
		public string error { get { return m_error; } set { m_error = value; } }
		public string url { get { return m_url; } set { m_url = value; } }
		public bool isDone { get { return m_isDone; } set { m_isDone = value; } }
		public byte[] bytes { get { return m_bytes; } set { m_bytes = value; } }
		public Dictionary<string, string> responseHeaders
		{
			get { return m_responseHeaders; }
			set { m_responseHeaders = value; }
		}

		/// <summary>
		/// There is no real WWW behind this fake.
		/// </summary>
		public WWW www
		{
			get { return null; }
		}
	}
}
