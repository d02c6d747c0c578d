/*
 * Runs a loopback HttpListener on a free port for tests: the constructor starts it along with a
 * background thread that takes each request and hands it to the handler on a pool thread. Reply
 * and Send write status, length and body, and Dispose stops the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace McRoomLauncher.Tests
{
    // A small HTTP server on 127.0.0.1 and a free port, answering each request with the handler.
    public class LocalHttp : IDisposable
    {
        public delegate void Handler(HttpListenerContext ctx);

        readonly HttpListener listener = new HttpListener();
        readonly Handler handler;
        public readonly string Base;

        public LocalHttp(Handler handler)
        {
            this.handler = handler;
            Base = "http://127.0.0.1:" + FreePort();
            // Base has no trailing slash so tests can append paths, while HttpListener prefixes
            // must end in one.
            listener.Prefixes.Add(Base + "/");
            listener.Start();
            Thread th = new Thread(Loop);
            th.IsBackground = true;
            th.Start();
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose stops the listener, and that ends the loop and
                // its thread.
                try { ctx = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { handler(ctx); }
                    catch { try { ctx.Response.StatusCode = 500; } catch { } }
                    try { ctx.Response.Close(); } catch { }
                });
            }
        }

        public static string BodyOf(HttpListenerRequest req)
        {
            using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        public static void Reply(HttpListenerContext ctx, int status, string json)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            Send(ctx, status, Encoding.UTF8.GetBytes(json));
        }

        public static void Send(HttpListenerContext ctx, int status, byte[] data)
        {
            ctx.Response.StatusCode = status;
            // HttpListener needs the length set before anything is written to the output stream.
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }
}
