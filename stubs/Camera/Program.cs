// Stand-in for a Wisenet-style AI camera's HTTP CGI interface (stw-cgi/*.cgi, opensdk.cgi and
// opensdk/<app>/configuration/...), which these machines lack. It answers on 127.0.0.1 each request with
// the file of a camera folder that is named after the request: the URL path, then "/<msubmenu>.<action>"
// when the query names them ("index" when that name is a folder). A request that changes the camera
// (PUT/POST, or an action control/set/update/add/remove that has no file) is recorded on the output and
// answered "OK"; anything else without a file is answered 404.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CameraStandIn
{
    public sealed class CameraServer : IDisposable
    {
        private static readonly string[] m_controlActions = { "control", "set", "update", "add", "remove" };

        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_folder;
        private readonly TextWriter m_output;

        public CameraServer(int port, string folder, TextWriter output)
        {
            m_folder = Path.GetFullPath(folder);
            m_output = TextWriter.Synchronized(output);
            m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            m_listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private async Task ServeAsync()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string action = request.QueryString["action"];
            string name = request.Url.AbsolutePath.Trim('/');
            if (request.QueryString["msubmenu"] != null && action != null)
            {
                name += "/" + request.QueryString["msubmenu"] + "." + action;
            }
            string file = Path.Combine(m_folder, name.Replace('/', Path.DirectorySeparatorChar));
            if (Directory.Exists(file))
            {
                file = Path.Combine(file, "index");
            }

            byte[] body;
            bool isControl = request.HttpMethod != "GET" || Array.IndexOf(m_controlActions, action) >= 0;
            if (request.HttpMethod == "GET" && File.Exists(file))
            {
                body = File.ReadAllBytes(file);
                response.ContentType = body.Length > 0 && (body[0] == '{' || body[0] == '[') ? "application/json"
                    : body.Length > 0 && body[0] == '<' ? "text/xml" : "text/plain";
                m_output.WriteLine($"200 {request.HttpMethod} {request.Url.PathAndQuery}");
            }
            else if (isControl)
            {
                // The body of a changing request is only read for the log line. Nothing is written
                // to the camera folder, so a later GET still returns the old file, whereas a real
                // camera applies the change it was sent.
                string content = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                m_output.WriteLine($"CONTROL {request.HttpMethod} {request.Url.PathAndQuery} {content}".TrimEnd());
                body = Encoding.UTF8.GetBytes("OK\r\n");
                response.ContentType = "text/plain";
            }
            else
            {
                m_output.WriteLine($"404 {request.HttpMethod} {request.Url.PathAndQuery}");
                response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes("NG\r\n");
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: CameraStandIn <port> <camera folder>");
                return 1;
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (new CameraServer(port, args[1], Console.Out))
            {
                Console.WriteLine($"stand-in camera on http://127.0.0.1:{port}/ answering from {Path.GetFullPath(args[1])} (Ctrl+C stops it)");
                stop.Wait();
            }
            return 0;
        }
    }
}
