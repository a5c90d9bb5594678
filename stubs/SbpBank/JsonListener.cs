// Plumbing of the stand-ins in this folder: a JSON-over-HTTP listener on a loopback port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SbpBank
{
    public abstract class JsonListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected JsonListener(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>Answers one request; sets status for an HTTP error.</summary>
        protected abstract JObject Handle(string path, HttpListenerRequest request, JObject body, ref HttpStatusCode status);

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var status = HttpStatusCode.OK;
                JObject reply;
                try
                {
                    string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    reply = Handle(context.Request.Url.AbsolutePath.Trim('/'), context.Request,
                        string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text), ref status);
                }
                catch (Exception e)
                {
                    status = HttpStatusCode.BadRequest;
                    reply = new JObject { ["code"] = "400", ["message"] = e.Message };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
