// Stand-in for the services behind the Prime31 plugins (namespace Prime31): a loopback answerer for the local player's requests; not the library's code.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Prime31
{
    // One HTTP answerer on a free port of 127.0.0.1, run on its own thread.
    internal static class Loopback
    {
        internal delegate byte[] Answer(HttpListenerRequest request, out int code, out string type);

        // Starts the answerer and returns its URL (no trailing slash).
        internal static string Start(string name, Answer answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, answer)) { IsBackground = true, Name = name }.Start();
            return "http://127.0.0.1:" + port;
        }

        static void Serve(HttpListener listener, Answer answer)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                int code;
                string type;
                byte[] body = answer(ctx.Request, out code, out type);
                try
                {
                    ctx.Response.StatusCode = code;
                    ctx.Response.ContentType = type;
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }

        // The local player's picture: blank, as no art is had (a placeholder of that size).
        internal static byte[] BlankPicture(int width, int height)
        {
            return new Texture2D(width, height, TextureFormat.RGBA32, false).EncodeToPNG();
        }
    }
}
