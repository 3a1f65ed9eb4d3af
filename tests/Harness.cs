using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

// The tests share the files beside the test exe and the manager's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaBridge.Tests
{
    // What the tests share: the folder beside the test exe, where the manager
    // looks for its INI and licence file, and reflection into its private members.
    static class H
    {
        /// <summary>
        /// This is the same expression Settings uses, so files written here are the ones the
        /// manager reads.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(Application.ExecutablePath);
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // The files a test may leave behind, removed before each test starts.
        public static void Clean()
        {
            // File.Delete does nothing for an absent file, so Clean also works on a fresh folder.
            foreach (string f in new[] { "wa-bridge-manager.ini", "wa-bridge-license-request.ini", "winfas.ini",
                                         "wa-bridge.license.json", "licence-requests.log" })
                File.Delete(Path.Combine(Dir, f));
        }

        public static void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, name), text);
        }

        // A port on 127.0.0.1 that nothing listens on.
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port. It is released again so the caller can
            // bind it, or leave it dead.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Url(int port)
        {
            return "http://127.0.0.1:" + port + "/";
        }

        // The window as Main builds it, after its Load with the INI given.
        public static MainForm Open(string ini)
        {
            Write("wa-bridge-manager.ini", ini);
            var f = new MainForm();
            // Show runs the form's Load, so the fields are already filled from the INI on return.
            f.Show();
            return f;
        }

        public static Type Manager(string type)
        {
            // The true argument makes a misspelt type name throw rather than return null.
            return typeof(MainForm).Assembly.GetType("WaBridge." + type, true);
        }

        // Calls a private method; on a Type, a static one. Out arguments come back in args.
        public static object Call(object target, string method, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            // For a Type target the instance is null, which is how a static method is invoked.
            try { return t.GetMethod(method, Any).Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        public static void Click(Form f, string handler)
        {
            // Handlers take (sender, EventArgs); sender is passed as null.
            Call(f, handler, null, EventArgs.Empty);
        }

        public static T Get<T>(object target, string field)
        {
            // A wrong field name gives a NullReferenceException here, not a clear message.
            return (T)target.GetType().GetField(field, Any).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Any).SetValue(target, value);
        }

        public static string Text(Form f, string control)
        {
            return Get<Control>(f, control).Text;
        }

        public static void Type(Form f, string control, string text)
        {
            Get<Control>(f, control).Text = text;
        }
    }
}
