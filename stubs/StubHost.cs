// Part of the stand-ins under stubs/: a small HTTP server on a loopback address that hands each
// request to the stand-in's Handle and writes its answer back. Requests are served one at a time.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public abstract class StubHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; private set; }

        protected StubHost(string url)
        {
            Url = url.EndsWith("/") ? url : url + "/";
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = await reader.ReadToEndAsync();
                }
                string answer;
                try
                {
                    answer = Handle(context.Request.Url.AbsolutePath.Trim('/'), context.Request, body);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    answer = null;
                }
                if (answer == null)
                {
                    context.Response.StatusCode = 400;
                    answer = string.Empty;
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = answer.StartsWith("{") ? "application/json" : "text/plain";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The answer's text, or null for a request it does not know.
        /// </summary>
        protected abstract string Handle(string path, HttpListenerRequest request, string body);

        public void Dispose()
        {
            listener.Close();
        }
    }
}
