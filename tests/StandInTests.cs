/*
 * Runs the manager window against an in-process WaBridgeService on a free loopback port, serving
 * the H.Dir folder where the manager reads its INI and licence file. Each test gets its own
 * service from the constructor and loses it in Dispose, so the flags a test sets (Licensed,
 * Connected, QrPending, Me) reach only that test. Those flags decide what /state, /license and
 * /qrcode answer, and so which banners the form shows. The two Post tests also start a
 * LicenceServer on a second free port, whose log lands in H.Dir and is removed by Clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WaBridge.Stubs;
using Xunit;

namespace WaBridge.Tests
{
    // Detect, the QR window and Send request against the stand-ins in stubs/,
    // started in-process on free ports.
    public class StandInTests : IDisposable
    {
        readonly WaBridgeService service;
        readonly string gateway;

        public StandInTests()
        {
            H.Clean();
            int port = H.FreePort();
            // A null machine id makes the service report the id it works out itself, which Detect
            // must then adopt.
            service = new WaBridgeService(port, null, H.Dir);
            // The URL ends with a slash, so the manager's request paths such as "license" are
            // appended directly.
            gateway = H.Url(port);
        }

        public void Dispose()
        {
            // Closing the listener frees the port and ends the serving thread's loop.
            service.Dispose();
        }

        MainForm Open()
        {
            return H.Open("[Request]\r\nName=Asha Rao\r\nMobile=98765 43210\r\nGateway=" + gateway + "\r\n");
        }

        [Fact]
        public void DetectShowsTheServicesVerdictAndMachineId()
        {
            using (var f = Open())
            {
                // With no computed id, the form takes the service's id and names the service as
                // its source.
                H.Set(f, "computedId", null);     // MachineGuid unreadable, as here
                H.Click(f, "OnDetect");
                // The service reports licensed false with hub off; its message appears on the
                // second line, and the connection banner stays off until licensed.
                Assert.Equal("answered: NOT licensed - licence collection is off in config.json\r\nno licence is installed", H.Text(f, "lblService"));
                Assert.Equal("NOT LICENSED", H.Text(f, "lblLicTitle"));
                Assert.Equal("SERVICE RUNNING  ·  WHATSAPP OFF UNTIL LICENSED", H.Text(f, "lblConn"));
                Assert.Equal(service.MachineId, H.Text(f, "txtMachineId"));
                Assert.Equal("reported by the running service", H.Text(f, "lblSource"));

                // The service reads this file from the same folder, and since the file is bound to
                // another machine, the service's message names that machine.
                H.Write("wa-bridge.license.json", "{\"product\":\"wa-bridge\",\"machineId\":\"1111-2222-3333-4444\",\"issuedTo\":\"Elsewhere\",\"expires\":\"2099-01-01\"}");
                // Zeros differ from the service's id, so the form keeps the service's id, reports
                // the disagreement and marks the mismatch in the request body.
                H.Set(f, "computedId", "0000-0000-0000-0000");
                H.Click(f, "OnDetect");
                Assert.Equal("LICENCE IS FOR ANOTHER PC", H.Text(f, "lblLicTitle"));
                Assert.EndsWith("licence issued to machine 1111-2222-3333-4444", H.Text(f, "lblService"));
                Assert.Equal(service.MachineId, H.Text(f, "txtMachineId"));
                Assert.Equal("service disagrees - using the service's id", H.Text(f, "lblSource"));
                Assert.Contains("*** ID MISMATCH", H.Text(f, "txtBody"));
            }
        }

        [Fact]
        public void DetectSaysWhenThereIsNoGatewayOrNoAnswer()
        {
            using (var f = Open())
            {
                H.Type(f, "txtGateway", "");
                H.Click(f, "OnDetect");
                Assert.Equal("no gateway address given", H.Text(f, "lblService"));

                string dead = H.Url(H.FreePort());
                H.Type(f, "txtGateway", dead);
                H.Click(f, "OnDetect");
                // The failing URL is the gateway plus "license", and both the banner and the
                // status say the service is not running.
                Assert.StartsWith("no answer from " + dead + "license", H.Text(f, "lblService"));
                Assert.Equal("SERVICE NOT RUNNING", H.Text(f, "lblConn"));
                Assert.StartsWith("The service did not answer.", H.Text(f, "lblStatus"));
            }
        }

        // "Off until licensed" is asserted by the Detect test above.
        [Fact]
        public void ConnectionBannerFollowsTheServicesState()
        {
            using (var f = Open())
            {
                Func<string> banner = () => { H.Click(f, "OnDetect"); return H.Text(f, "lblConn"); };

                service.Connected = true;
                // The banner shows only the number, with a leading +, dropping ":7" and the
                // domain.
                service.Me = "919876543210:7@s.whatsapp.net";
                Assert.Equal("SERVICE RUNNING  ·  WHATSAPP CONNECTED  +919876543210", banner());

                service.Connected = false;
                // Licensed is set because an unlicensed service gives the off-until-licensed
                // banner instead of the scan prompt.
                service.Licensed = true;
                service.QrPending = true;
                Assert.Equal("SERVICE RUNNING  ·  SCAN THE QR CODE", banner());
            }
        }

        [Fact]
        public void WaitForAnswerReturnsTheLicenceBody()
        {
            // The second slot receives the out argument: WaitForAnswer returns null and leaves the
            // /license body in args[1].
            var args = new object[] { gateway, null };
            Assert.Null(H.Call(typeof(MainForm), "WaitForAnswer", args));
            Assert.Equal(service.MachineId, H.Call(H.Manager("Json"), "Value", (string)args[1], "machineId"));
        }

        [Fact]
        public void QrFormShowsTheCodeAndClosesOnceLinked()
        {
            service.Licensed = true;
            service.QrPending = true;
            // QrForm is found by name and built with the gateway as its constructor argument.
            using (var qr = (Form)Activator.CreateInstance(H.Manager("QrForm"), gateway))
            {
                qr.Show();
                H.Click(qr, "Poll");
                // A width of 264 matches the PNG the service sends while a QR is pending.
                Assert.Equal(264, H.Get<PictureBox>(qr, "pic").Image.Width);

                service.Connected = true;
                service.Me = "919876543210@s.whatsapp.net";
                H.Click(qr, "Poll");
                // Once connected, the next Poll closes the form with OK and stores Me.
                Assert.Equal(DialogResult.OK, qr.DialogResult);
                Assert.Equal("919876543210@s.whatsapp.net", H.Get<string>(qr, "Me"));
            }
        }

        [Fact]
        public void SendKeepsTheApiAndPostsTheRequestToTheLicenceServer()
        {
            // The licence server gets its own free port, which the INI passes to the manager as
            // Api.
            int port = H.FreePort();
            using (new LicenceServer(port, H.Dir))
            using (var f = H.Open("[Request]\r\nName=x\r\nGateway=" + gateway + "\r\nApi=" + H.Url(port) + "\r\n"))
            {
                H.Set(f, "computedId", "AAAA-BBBB-CCCC-DDDD");
                H.Click(f, "OnDetect");
                // A quote and a backslash in the name check that the request's JSON carries them
                // intact to the server's log.
                H.Type(f, "txtName", "Asha \"Ash\" Rao\\");
                H.Type(f, "txtMobile", "98765 43210");
                H.Get<RadioButton>(f, "rbRenew").Checked = true;
                Assert.True((bool)H.Call(f, "ValidateRequest"));

                // Reading Api back after ValidateRequest saved the INI shows that the save kept
                // that key.
                string api = (string)H.Call(H.Manager("Settings"), "Read", "Api", "(default)");
                Assert.Equal(H.Url(port), api);
                var args = new object[] { api + "api/licence/request", null };
                Assert.True((bool)H.Call(f, "Post", args));
                // Post returns true and hands the server's message back through args[1]; the
                // machine id in it is the service's, not the computed one.
                Assert.Equal("Renewal request for machine " + service.MachineId + " received. It waits for approval.", args[1]);

                // Single throws unless the log holds exactly one line.
                string line = File.ReadAllLines(Path.Combine(H.Dir, LicenceServer.Log)).Single();
                Assert.Contains("\tmachineId=" + service.MachineId + "\t", line);
                Assert.Contains("\tname=Asha \"Ash\" Rao\\\t", line);
                Assert.EndsWith("\trenewal=true", line);
            }
        }

        [Fact]
        public void PostReportsTheServersRefusalAndAnUnreachableServer()
        {
            int port = H.FreePort();
            using (new LicenceServer(port, H.Dir))
            using (var f = Open())
            {
                // With the mobile cleared, the server answers 400, and Post returns false with the
                // server's own message.
                H.Type(f, "txtMobile", "");
                var args = new object[] { H.Url(port) + "api/licence/request", null };
                Assert.False((bool)H.Call(f, "Post", args));
                Assert.Equal("The request has no mobile.", args[1]);

                // A port nothing listens on gives Post's own message instead of a server one.
                args[0] = H.Url(H.FreePort()) + "api/licence/request";
                Assert.False((bool)H.Call(f, "Post", args));
                Assert.StartsWith("Could not reach the licence server", (string)args[1]);
            }
        }
    }
}
