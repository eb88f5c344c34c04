/*
 * Wraps a UnityEngine.WWW and forwards each IWWW property to it; HTTPRequestHandler instantiates
 * this type by default and falls back to it when SetWWWType gets null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	// Real WWW class used when we do not want debug output.
	public class RealWWW : IWWW
	{
		private WWW @this;

        public RealWWW(string url)
        {
            this.@this = new WWW(url);
        }

        /// <summary>
        /// Passing a form makes UnityEngine.WWW send a POST; the url-only constructor sends a GET.
        /// </summary>
        public RealWWW(string url, WWWForm wwwForm)
        {
            this.@this = new WWW(url, wwwForm);
        }

        public string text
        {
            get { return this.@this.text; }
        }

        public string error
        {
            get { return this.@this.error; }
        }

        public string url
        {
            get { return this.@this.url; }
        }

        public bool isDone
        {
            get { return this.@this.isDone; }
        }

        public byte[] bytes
        {
            get { return this.@this.bytes; }
		}

        public Dictionary<string, string> responseHeaders
        {
            get { return this.@this.responseHeaders; }
		}
		
		/// <summary>
		/// Exposes the wrapped object itself, unlike the test types, which return null.
		/// </summary>
		public UnityEngine.WWW www
		{
			get { return this.@this; }
		}
	}
}
