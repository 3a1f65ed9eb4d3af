/*
 * Tests the manager window and its static helpers with no service running. The INI points the
 * gateway at a port nothing listens on, so every call to the service fails and the window falls
 * back on its INI and the licence file in H.Dir. Each test first clears the files earlier tests
 * left, then opens the form through H.Open. It drives the form by setting private fields, typing
 * into controls and invoking click handlers by reflection, then reads back labels and text boxes.
 * EmptyFolder, ServesOffice and Json.Value are called directly on their types.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WaBridge.Tests
{
    // The jobs that need no stand-in, and the rules beneath Restart and Reset.
    public class ManagerTests
    {
        /// <summary>
        /// H.FreePort releases the port at once, so connections to it fail and Detect, Restart and
        /// Reset reach no service.
        /// </summary>
        static readonly string Dead = H.Url(H.FreePort());
        /// <summary>
        /// Only the gateway is set; each test types or writes the rest of what it needs.
        /// </summary>
        static readonly string Ini = "[Request]\r\nGateway=" + Dead + "\r\n";
        const string ThisPc = "AAAA-BBBB-CCCC-DDDD";

        /// <summary>
        /// xUnit builds a new instance for each test, so Clean runs before every test and none sees
        /// another's INI, licence file or log.
        /// </summary>
        public ManagerTests()
        {
            H.Clean();
        }

        /// <summary>
        /// The expiry is today plus days, written yyyy-MM-dd in the invariant culture, so 10 gives
        /// the date ten days on and -1 gives yesterday. A null signature leaves the field out
        /// entirely.
        /// </summary>
        static string Licence(string machineId, int days, string product = "wa-bridge", string signature = "c2lnbmVk")
        {
            return "{\"product\":\"" + product + "\",\"machineId\":\"" + machineId + "\",\"issuedTo\":\"Asha Traders\"," +
                   "\"expires\":\"" + DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"" +
                   (signature == null ? "" : ",\"signature\":\"" + signature + "\"") + "}";
        }

        [Fact]
        public void StartUpFillsTheFieldsFromTheIniTheOlderIniAndWinfas()
        {
            // The first pass reads every field from the INI's [Request] section; the host label
            // comes from the machine name, not from the INI.
            using (var f = H.Open("[Request]\r\nName=Asha Rao\r\nMobile=98765 43210\r\nGateway=" + Dead + "\r\nLicId=1234\r\n"))
            {
                Assert.Equal("Asha Rao", H.Text(f, "txtName"));
                Assert.Equal("98765 43210", H.Text(f, "txtMobile"));
                Assert.Equal(Dead, H.Text(f, "txtGateway"));
                Assert.Equal("1234", H.Text(f, "txtLicId"));
                Assert.Equal(Environment.MachineName, H.Text(f, "lblHost"));
            }

            // With the current INI removed, the name must come from the older request INI, which
            // has no section header, and the licence id from winfas.ini.
            H.Clean();
            H.Write("wa-bridge-license-request.ini", "Name=Ravi Old\r\nGateway=" + Dead + "\r\n");
            // [Other] also has ClientId=1, so expecting 5678 checks that only the [User
            // Information] section is read.
            H.Write("winfas.ini", "[Other]\r\nClientId=1\r\n[User Information]\r\nClientId=5678\r\n");
            using (var f = new MainForm())
            {
                f.Show();
                Assert.Equal("Ravi Old", H.Text(f, "txtName"));
                Assert.Equal("5678", H.Text(f, "txtLicId"));
            }
        }

        [Fact]
        public void LicenceFileGivesTheBannerWhenNoServiceAnswers()
        {
            using (var f = H.Open(Ini))
            {
                // Fixing the computed id makes licences bound to ThisPc count as this machine's.
                H.Set(f, "computedId", ThisPc);
                // Each call rewrites the licence file and reruns Detect; with the gateway dead,
                // title and detail come from the file alone.
                Func<string, string> banner = licence =>
                {
                    H.Write("wa-bridge.license.json", licence);
                    H.Click(f, "OnDetect");
                    return H.Text(f, "lblLicTitle") + " | " + H.Text(f, "lblLicDetail");
                };
                // A licence 400 days out is expected to show its full date, while the 10-day one
                // shows a day count.
                string inAYear = DateTime.Today.AddDays(400).ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

                Assert.Equal("LICENSED  ·  expires " + inAYear + " | Issued to Asha Traders   (from licence file)", banner(Licence("ANY", 400)));
                // The id is lowercased here, so matching it with ThisPc must ignore case.
                Assert.StartsWith("LICENSED  ·  expires in 10 days | ", banner(Licence(ThisPc.ToLowerInvariant(), 10)));
                Assert.StartsWith("LICENCE EXPIRED  ·  ", banner(Licence(ThisPc, -1)));
                Assert.StartsWith("LICENCE IS FOR ANOTHER PC | ", banner(Licence("1111-2222-3333-4444", 400)));
                // Without the signature field the file is refused outright, and with a different
                // product it is refused too.
                Assert.StartsWith("NOT LICENSED | The licence file beside this tool is not a valid wa-bridge licence", banner(Licence("ANY", 400, signature: null)));
                Assert.StartsWith("NOT LICENSED | ", banner(Licence("ANY", 400, product: "other-product")));
            }
        }

        [Fact]
        public void RequestTypeIsLockedByTheLicenceAndTheTextFollowsTheFields()
        {
            using (var f = H.Open(Ini))
            {
                var rbNew = H.Get<RadioButton>(f, "rbNew");
                var rbRenew = H.Get<RadioButton>(f, "rbRenew");
                // Before any licence is detected, both request types can be chosen.
                Assert.True(rbNew.Enabled && rbRenew.Enabled);

                H.Type(f, "txtName", "Asha Rao");
                // The body shows 42 for "ID 42", so the "ID " prefix does not reach the request
                // text.
                H.Type(f, "txtLicId", "ID 42");
                Assert.Contains("Name         : Asha Rao", H.Text(f, "txtBody"));
                Assert.Contains("Licence id   : 42", H.Text(f, "txtBody"));

                // A licence for any machine forces a renewal: Renew is checked, New is disabled,
                // and body and subject switch to renewal wording.
                H.Write("wa-bridge.license.json", Licence("ANY", 400));
                H.Click(f, "OnDetect");
                Assert.True(rbRenew.Checked && !rbNew.Enabled);
                Assert.StartsWith("wa-bridge LICENCE RENEWAL", H.Text(f, "txtBody"));
                Assert.Equal("wa-bridge licence RENEWAL - Asha Rao - -", H.Call(f, "Subject"));

                // An empty JSON object counts as no licence, so the form flips to a new request
                // with Renew disabled.
                H.Write("wa-bridge.license.json", "{}");
                H.Click(f, "OnDetect");
                Assert.True(rbNew.Checked && !rbRenew.Enabled);
                Assert.StartsWith("wa-bridge LICENCE REQUEST", H.Text(f, "txtBody"));
            }
        }

        [Fact]
        public void ValidateRequestRefusesWhatIsMissingAndSavesTheDetails()
        {
            using (var f = H.Open(Ini))
            {
                Func<bool> validate = () => (bool)H.Call(f, "ValidateRequest");
                // With no computed id, once name and mobile pass, the check must stop at the
                // machine id.
                H.Set(f, "computedId", null);

                H.Type(f, "txtName", "A");
                Assert.False(validate());
                Assert.StartsWith("Type your name first", H.Text(f, "lblStatus"));

                H.Type(f, "txtName", "Asha Rao");
                // Eight digits are refused while ten split by a space pass, so the space is not
                // counted against the number.
                H.Type(f, "txtMobile", "98765 432");
                Assert.False(validate());
                Assert.StartsWith("A 10-digit mobile number", H.Text(f, "lblStatus"));

                H.Type(f, "txtMobile", "98765 43210");
                Assert.False(validate());
                Assert.StartsWith("No machine id.", H.Text(f, "lblStatus"));

                // With every field valid, ValidateRequest returns true and writes Name, Mobile,
                // Gateway and LicId back to the INI in that order.
                H.Set(f, "computedId", ThisPc);
                H.Type(f, "txtLicId", "77");
                Assert.True(validate());
                string saved = File.ReadAllText(Path.Combine(H.Dir, "wa-bridge-manager.ini"));
                // Replace turns the platform's line ending into CRLF, so the comparison holds
                // whatever Environment.NewLine is.
                Assert.Contains("Name=Asha Rao\r\nMobile=98765 43210\r\nGateway=" + Dead + "\r\nLicId=77", saved.Replace(Environment.NewLine, "\r\n"));
            }
        }

        [Fact]
        public void CopyPutsTheRequestTextOnTheClipboard()
        {
            using (var f = H.Open(Ini))
            {
                H.Type(f, "txtName", "Asha Rao");
                H.Click(f, "OnCopy");
                Assert.StartsWith("Copied.", H.Text(f, "lblStatus"));
                // The clipboard must hold exactly the text shown in txtBody.
                Assert.Equal(H.Text(f, "txtBody"), Clipboard.GetText());
            }
        }

        [Fact]
        public void JsonValueReadsStringsEscapesAndBareValues()
        {
            // Json.Value is reached by name through H.Manager and invoked as a static method.
            Func<string, string, string> value = (json, key) => (string)H.Call(H.Manager("Json"), "Value", json, key);
            string j = "{\"axb\":\"wrong\", \"a.b\" : \"say \\\"hi\\\"\\\\\\n\\u00e9\\u20ac\", \"n\":-12.5, " +
                       "\"t\":true, \"f\":false, \"z\":null}";

            Assert.Equal("say \"hi\"\\\n\u00e9\u20ac", value(j, "a.b"));
            // Numbers and true/false come back as their literal text, while a JSON null and an
            // absent key both give null.
            Assert.Equal("-12.5", value(j, "n"));
            Assert.Equal("true", value(j, "t"));
            Assert.Equal("false", value(j, "f"));
            Assert.Null(value(j, "z"));
            Assert.Null(value(j, "missing"));
        }

        [Fact]
        public void RestartAndResetStopAtAGatewayThatIsNotThisPc()
        {
            using (var f = H.Open(Ini))
            {
                // Each case types a gateway, clicks the handler and returns the status line that
                // the handler leaves.
                Func<string, string, string> stop = (gateway, handler) =>
                {
                    H.Type(f, "txtGateway", gateway);
                    H.Click(f, handler);
                    return H.Text(f, "lblStatus");
                };
                Assert.StartsWith("Type the gateway address first", stop("", "OnRestart"));
                Assert.StartsWith("The gateway address is not a web address: http://bad host:3000/", stop("bad host:3000", "OnRestart"));
                // office-pc is not this PC, so Restart names that host instead; Reset with the
                // scheme written out reaches the same verdict.
                Assert.Equal("The gateway runs on office-pc, not on this PC - restart the service there.", stop("office-pc:3000", "OnRestart"));
                Assert.Equal("The gateway runs on office-pc, not on this PC - reset the pairing there.", stop("http://office-pc:3000", "OnResetPairing"));
            }
        }

        [Fact]
        public void EmptyFolderRemovesFilesAndSubFolders()
        {
            // Clean does not remove session-test, and CreateDirectory accepts a folder that
            // already exists.
            string session = Path.Combine(H.Dir, "session-test");
            Directory.CreateDirectory(Path.Combine(session, "keys"));
            File.WriteAllText(Path.Combine(session, "creds.json"), "{}");
            File.WriteAllText(Path.Combine(session, "keys", "k1"), "x");
            // The read-only flag checks that EmptyFolder still removes such a file.
            File.SetAttributes(Path.Combine(session, "creds.json"), FileAttributes.ReadOnly);

            // The call gives null, and the folder itself remains with no files or subfolders left.
            Assert.Null(H.Call(typeof(MainForm), "EmptyFolder", session));
            Assert.True(Directory.Exists(session));
            Assert.Empty(Directory.GetFileSystemEntries(session));
        }

        [Fact]
        public void ServesOfficeFollowsConfigBind()
        {
            string dir = Path.Combine(H.Dir, "service-test");
            Directory.CreateDirectory(dir);
            Func<string, bool> office = config =>
            {
                File.WriteAllText(Path.Combine(dir, "config.json"), config);
                return (bool)H.Call(typeof(MainForm), "ServesOffice", dir);
            };
            // Only a bind to a LAN address counts as serving the office; loopback by number or by
            // name, or no bind at all, does not.
            Assert.True(office("{\"bind\": \"192.168.1.20\", \"port\": 3000}"));
            Assert.False(office("{\"bind\": \"127.0.0.1\"}"));
            Assert.False(office("{\"bind\": \"localhost\"}"));
            Assert.False(office("{\"port\": 3000}"));
        }
    }
}
