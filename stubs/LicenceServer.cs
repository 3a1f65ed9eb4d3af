// Stand-in for the licence server that wa-bridge Manager's Send request posts
// to (<Api>api/licence/request). It records each request as one line of
// licence-requests.log and answers that it waits for approval; it approves
// and issues nothing.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WaBridge.Stubs
{
    public class LicenceServer : Stub
    {
        public const string Log = "licence-requests.log";

        readonly string log;

        // folder: where licence-requests.log is written.
        public LicenceServer(int port, string folder)
        {
            log = Path.Combine(folder, Log);
            Listen(port);
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/api/licence/request")
            {
                Answer(ctx, 404, Object("message", "nothing here"));
                return;
            }
            string body;
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = sr.ReadToEnd();

            string machineId = Json.Value(body, "machineId");
            string name      = Json.Value(body, "name");
            string mobile    = Json.Value(body, "mobile");
            var missing = new List<string>();
            if (string.IsNullOrEmpty(machineId)) missing.Add("machine id");
            if (string.IsNullOrEmpty(name))      missing.Add("name");
            if (string.IsNullOrEmpty(mobile))    missing.Add("mobile");
            if (missing.Count > 0)
            {
                Answer(ctx, 400, Object("message", "The request has no " + string.Join(", ", missing) + "."));
                return;
            }

            bool renewal = Json.Value(body, "renewal") == "true";
            File.AppendAllText(log, string.Join("\t",
                System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "licId=" + Json.Value(body, "licId"), "machineId=" + machineId,
                "hostname=" + Json.Value(body, "hostname"), "name=" + name, "mobile=" + mobile,
                "renewal=" + (renewal ? "true" : "false")) + "\n");

            Answer(ctx, 200, Object("message", (renewal ? "Renewal" : "New licence") + " request for machine " +
                machineId + " received. It waits for approval."));
        }
    }
}
