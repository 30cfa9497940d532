// Stand-in for the ZetaIpc package (not served by any registry here): the members the programs
// call. A request travels as the body of an HTTP POST to 127.0.0.1:port; the server's handler
// sets Response, which comes back as the response body.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ZetaIpc.Runtime.Server
{
    public class ReceivedRequestEventArgs : EventArgs
    {
        public ReceivedRequestEventArgs(string request) { Request = request; }
        public string Request { get; }
        public string Response { get; set; }
        public bool Handled { get; set; }
    }

    public class IpcServer
    {
        private HttpListener _listener;

        public event EventHandler<ReceivedRequestEventArgs> ReceivedRequest;

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            var listener = _listener;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true, Name = "IpcServer:" + port }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            string request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request = reader.ReadToEnd();
            var args = new ReceivedRequestEventArgs(request);
            try { ReceivedRequest?.Invoke(this, args); }
            catch { context.Response.StatusCode = 500; }
            byte[] body = Encoding.UTF8.GetBytes(args.Response ?? "");
            try
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch { }
        }

        public void Stop()
        {
            try { _listener?.Stop(); _listener?.Close(); } catch { }
            _listener = null;
        }
    }
}

namespace ZetaIpc.Runtime.Client
{
    public class IpcClient
    {
        private int _port;
        private int _timeoutMilliSeconds;
        private Encoding _encoding;

        public void Initialize(int port, int timeoutMilliSeconds = 0, Encoding encoding = null)
        {
            _port = port;
            _timeoutMilliSeconds = timeoutMilliSeconds;
            _encoding = encoding ?? Encoding.UTF8;
        }

        /// <summary>Sends the request and returns the server's response; throws when no server answers.</summary>
        public string Send(string request)
        {
            var web = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + "/");
            web.Method = "POST";
            web.Proxy = null;
            if (_timeoutMilliSeconds > 0) web.Timeout = _timeoutMilliSeconds;
            byte[] body = _encoding.GetBytes(request);
            using (var stream = web.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = web.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), _encoding))
                return reader.ReadToEnd();
        }
    }
}
