/*
 * Fakes two kinds of failed server reply for tests that swap the IWWW type HTTPRequestHandler
 * creates. Both types report isDone as true, so the reply is handed over on the first Poll.
 * BadResponseBodyWWW leaves error null, so HTTPRequestHandler counts the call a success;
 * JSONRequestHandler then cannot parse the body and passes back a dictionary whose "error" is "Bad
 * JSON", with success still true. InternalServerErrorWWW reports a non-empty error, so the call
 * counts as failed and the "error" entry holds that message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Response body is not parseable as JSON data.
	/// </summary>
	public class BadResponseBodyWWW : IWWW
	{
		/// <summary>
		/// Stays null unless a caller assigns error, which keeps the HTTP layer reporting success.
		/// </summary>
		private string m_error;
		private string m_url;
		private byte[] m_bytes;
		private Dictionary<string, string> m_responseHeaders;
		
		/// <summary>
		/// Fixed markup returned as the body; it is not a JSON object, so deserializing it does not
		/// yield a dictionary.
		/// </summary>
		private string response = "<html xmlns=\"http://www.w3.org/1999/xhtml\">\\n<head><title>weeks.example</title>\\n<meta name=\"keywords\" content=\"vecka,weeks.example,veckonummer,veckor,samplestudio,kalender\" /><meta name=\"distribution\" content=\"global\" /><meta name=\"robots\" content=\"follow,index\" /><meta name=\"verify-v1\" content=\"VERIFICATION_TOKEN_PLACEHOLDER\" /><meta http-equiv=\"Content-Language\" content=\"sv\" /><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /><link href=\"/favicon-1.ico\" rel=\"icon\" type=\"image/ico\" /><style type=\"text/css\">body {margin-left: 0px;margin-top: 0px;margin-right: 0px;margin-bottom: 0px;}</style><style>html {height:100%}html,body {margin:0;padding:0;}body{text-align: center;min-width:650px;background-color: #90C0DE;}#vertical{position:absolute;top:50%;margin-top:-130px;/* half flash height*/left:0;width:100%;}#hoz {width:624px;/* flash width*/margin-left:auto;margin-right:auto;height:395px;/* flash height*/}h1 {color:#fff;margin:0;padding:0}#left{text-align:left; /* reset text alignment */padding-left: 11px;padding-top: 6px;}img{border: 0;}</style></head><body bgcolor=\"#ffffff\"><div id=\"left\"><a href=\"http://www.samplestudio.example\"><img src=\"love.gif\" alt=\"Loved by Sample Studio\" /></a></div><div id=\"vertical\"><div id=\"hoz\"><div style=\"color: #066EB0; font-family: Arial; font-size: 220pt; line-height: 220pt; font-weight: bold;\">02</div></div></div></div><script type=\"text/javascript\">var _gaq = _gaq || [];_gaq.push(['_setAccount', 'UA-XXXXXXX-X']);_gaq.push(['_trackPageview']);(function() {var ga = document.createElement('script'); ga.type = 'text/javascript'; ga.async = true;ga.src = ('https:' == document.location.protocol ? 'https://ssl' : 'http://www') + '.google-analytics.com/ga.js';var s = document.getElementsByTagName('script')[0]; s.parentNode.insertBefore(ga, s);})();</script></body></html>\\n";
		
		/// <summary>
		/// HTTPRequestHandler looks up the (string, WWWForm) constructor by reflection for POST
		/// requests; the form is ignored.
		/// </summary>
		public BadResponseBodyWWW(string url, WWWForm wwwForm)
		{
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
			responseHeaders["STATUS"] = "200 OK";
		}
		
		/// <summary>
		/// Matched by reflection for GET requests; without it GetConstructor returns null and the
		/// Invoke call throws.
		/// </summary>
		public BadResponseBodyWWW(string url)
		{
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
			responseHeaders["STATUS"] = "200 OK";
		}

		/// <summary>
		/// The setter discards writes, so the body never changes.
		/// </summary>
		public string text { get { return response; } set { } }
        public string error { get { return m_error; } set { m_error = value; } }
		public string url { get { return m_url; } set { m_url = value; } }
        public bool isDone { get { return true; } set { } }
        public byte[] bytes
        {
            get
            {
                // Two bytes per char: BlockCopy copies the UTF-16 code units of the body in
                // machine byte order, so "500" yields 6 bytes.
                byte[] returns = new byte[response.Length * sizeof(char)];
                Buffer.BlockCopy(response.ToCharArray(), 0, returns, 0, returns.Length);
                return returns;
            }
            set { }
        }
		public Dictionary<string, string> responseHeaders
		{
			get { return m_responseHeaders; }
			set { m_responseHeaders = value; }
		}
		
		/// <summary>
		/// There is no underlying UnityEngine.WWW, so callers get null.
		/// </summary>
		public WWW www
		{
			get { return null; }
		}
	}

	/// <summary>
	/// Response HTTP STATUS is not 200.
	/// </summary>
	public class InternalServerErrorWWW : IWWW
	{
		private string m_url;
		private byte[] m_bytes;
		private Dictionary<string, string> m_responseHeaders;
		/// <summary>
		/// Short non-JSON body; because error is set, the JSON layer skips parsing and returns the
		/// error string instead.
		/// </summary>
		private string response = "500";
		
		public InternalServerErrorWWW(string url, WWWForm wwwForm)
		{
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
			responseHeaders["STATUS"] = "500 Internal server error";
		}
		
		public InternalServerErrorWWW(string url)
		{
			this.url = url;
            responseHeaders = new Dictionary<string, string>();
            responseHeaders["STATUS"] = "500 Internal server error";
        }

        public string text { get { return response; } set { } }
        /// <summary>
        /// Always non-empty, so HTTPRequestHandler.Poll reports success as false for this reply.
        /// </summary>
        public string error { get { return "500 Internal server error"; } set { } }
		public string url { get { return m_url; } set { m_url = value; } }
        public bool isDone { get { return true; } set { } }
        public byte[] bytes
        {
            get
            {
                byte[] returns = new byte[response.Length * sizeof(char)];
                Buffer.BlockCopy(response.ToCharArray(), 0, returns, 0, returns.Length);
                return returns;
            }
            set { }
        }
		public Dictionary<string, string> responseHeaders
		{
			get { return m_responseHeaders; }
			set { m_responseHeaders = value; }
		}
		
		public WWW www
		{
			get { return null; }
		}
	}
}
