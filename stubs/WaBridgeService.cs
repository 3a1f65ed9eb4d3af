// Stand-in for the wa-bridge Windows service's local HTTP API (GET license,
// state and qrcode at the Gateway address), which wa-bridge Manager's Detect,
// Restart, Reset pairing and QR window read. It holds no key to verify a
// licence's signature and runs no WhatsApp session: licensed, connected and
// qrPending stay false unless a test that started it in-process sets them.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WaBridge.Stubs
{
    public class WaBridgeService : Stub
    {
        public const string LicenceFile = "wa-bridge.license.json";

        public readonly string MachineId;
        readonly string folder;

        // Only a test sets these; the program started from the command line never does.
        public volatile bool Licensed, Connected, QrPending;
        public volatile string Me;

        // machineId: the id to report, or null for the one MachineId.Compute
        // works out, else the same recipe over this machine's host name.
        // folder: where wa-bridge.license.json is looked for.
        public WaBridgeService(int port, string machineId, string folder)
        {
            MachineId = machineId ?? WaBridge.MachineId.Compute() ?? FromHostName();
            this.folder = folder;
            Listen(port);
        }

        static string FromHostName()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(WaBridge.MachineId.Product + "|" + Environment.MachineName.ToLowerInvariant()));
                string hex = BitConverter.ToString(digest).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.HttpMethod == "GET" ? ctx.Request.Url.AbsolutePath : "";
            if (path == "/license")
                Answer(ctx, 200, License());
            else if (path == "/state")
                Answer(ctx, 200, Object("connected", Connected, "qrPending", QrPending, "me", Me));
            else if (path == "/qrcode" && QrPending)
                Answer(ctx, 200, "image/png", Placeholder());
            else
                Answer(ctx, 404, Object("message", "nothing here"));
        }

        string License()
        {
            string issuedTo = null, expires = null, message = "no licence is installed";
            string file = Path.Combine(folder, LicenceFile);
            if (File.Exists(file))
            {
                string json = File.ReadAllText(file, Encoding.UTF8);
                issuedTo = Json.Value(json, "issuedTo");
                expires  = Json.Value(json, "expires");
                string bound = Json.Value(json, "machineId");
                message = bound != "ANY" && !string.Equals(bound, MachineId, StringComparison.OrdinalIgnoreCase)
                    ? "licence issued to machine " + bound
                    : "the licence's signature cannot be verified here";
            }
            return Object("machineId", MachineId, "hostname", Environment.MachineName, "licensed", Licensed,
                          "message", message, "issuedTo", issuedTo, "expires", expires, "hub", "off");
        }

        // A blank white square in a frame where the real service has a QR code.
        static byte[] Placeholder()
        {
            using (var bmp = new Bitmap(264, 264))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawRectangle(Pens.Black, 8, 8, 247, 247);
                }
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
