using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace PeldaVio.Tests
{
    /// <summary>
    /// A listener on this machine that records each request and answers it with a set status
    /// and text; the text may be changed between requests.
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly BlockingCollection<(string Path, string Body)> requests = new BlockingCollection<(string, string)>();

        private readonly int status;

        public string Prefix { get; } = FreePrefix();

        public volatile string Reply;

        public LoopbackServer(int status = 200, string reply = "hello")
        {
            this.status = status;
            Reply = reply;
            listener.Prefixes.Add(Prefix);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        /// <summary>
        /// A prefix on a port where nothing listens.
        /// </summary>
        public static string FreePrefix()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return; // closed
            }
            listener.BeginGetContext(Answer, null);
            string reply = Reply;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                requests.Add((ctx.Request.Url.AbsolutePath, reader.ReadToEnd()));
            }
            byte[] bs = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(bs, 0, bs.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// The next request's path and form fields; fails after ten seconds without one.
        /// </summary>
        public (string Path, NameValueCollection Form) NextRequest()
        {
            if (!requests.TryTake(out var request, TimeSpan.FromSeconds(10)))
                throw new TimeoutException("no request reached " + Prefix);
            return (request.Path, HttpUtility.ParseQueryString(request.Body));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
