// Stand-ins, not the real hosts: wa-bridge-stubs runs a small replacement for
// the wa-bridge Windows service's local HTTP API (WaBridgeService.cs) and one
// for the licence server (LicenceServer.cs), both on 127.0.0.1, so that
// wa-bridge Manager's Detect and Send request work on a machine without them.
//
//   mono wa-bridge-stubs.exe [--port 3000] [--licence-port 8080] [--machine-id ID]
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace WaBridge.Stubs
{
    public static class Program
    {
        static int Main(string[] args)
        {
            int port = 3000, licencePort = 8080;
            string machineId = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && int.TryParse(value, out port)) continue;
                if (args[i] == "--licence-port" && int.TryParse(value, out licencePort)) continue;
                if (args[i] == "--machine-id" && value != null) { machineId = value; continue; }
                Console.Error.WriteLine("usage: wa-bridge-stubs.exe [--port 3000] [--licence-port 8080] [--machine-id ID]");
                return 2;
            }

            string folder = Environment.CurrentDirectory;
            using (var service = new WaBridgeService(port, machineId, folder))
            using (new LicenceServer(licencePort, folder))
            {
                Console.WriteLine("wa-bridge stand-in on http://127.0.0.1:" + port + "/ (machine id " + service.MachineId + ")");
                Console.WriteLine("licence-server stand-in on http://127.0.0.1:" + licencePort + "/");
                Console.WriteLine("Files are read from and written to " + folder + ". Stop with Ctrl+C.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }

    // What both stand-ins share: an HttpListener on 127.0.0.1 that hands the
    // requests, one at a time, to Handle on a background thread.
    public abstract class Stub : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        // Called last in the derived constructor, so Handle never sees it half built.
        protected void Listen(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception ex)
                {
                    try { Answer(ctx, 500, Object("message", ex.Message)); } catch { }
                }
            }
        }

        protected abstract void Handle(HttpListenerContext ctx);

        protected static void Answer(HttpListenerContext ctx, int status, string json)
        {
            Answer(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        protected static void Answer(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        // A flat JSON object from name, value pairs: a bool is written bare, a
        // string quoted, and a null value leaves its field out.
        protected static string Object(params object[] pairs)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                object v = pairs[i + 1];
                if (v == null) continue;
                if (sb.Length > 1) sb.Append(',');
                sb.Append('"').Append(pairs[i]).Append("\":");
                if (v is bool) { sb.Append((bool)v ? "true" : "false"); continue; }
                sb.Append('"');
                foreach (char c in (string)v)
                {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
            }
            return sb.Append('}').ToString();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
