// Stand-in servers' common part: an HttpListener on 127.0.0.1:<port> that hands each request to the server.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace TankOff.Backend
{
    public abstract class LoopbackServer : IDisposable
    {
        private HttpListener _listener;

        public int Port { get; private set; }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Port = port;
            HttpListener listener = _listener;
            _ = Task.Run(() => AcceptLoop(listener)); // off the caller's context (a player's main thread has one)
        }

        public virtual void Dispose()
        {
            try { _listener?.Close(); } catch (ObjectDisposedException) { }
        }

        protected abstract Task Handle(HttpListenerContext ctx);

        protected static async Task<string> ReadBody(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        protected static async Task Reply(HttpListenerContext ctx, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            try { await Handle(ctx); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(GetType().Name + ": " + ctx.Request.HttpMethod + " " + ctx.Request.Url + ": " + ex);
                try { await Reply(ctx, 500, "{\"error\":\"internal error\"}"); } catch (Exception) { }
            }
        }
    }
}
