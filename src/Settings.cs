using System;
using System.IO;
using System.Windows.Forms;

namespace WaBridge
{
    // ---------- remembered request details (small INI beside the manager) ----------
    internal static class Settings
    {
        /// <summary>Where the remembered details live: next to wa-bridge-manager.exe.</summary>
        public static string FilePath()
        {
            return Beside("wa-bridge-manager.ini");
        }

        /// <summary>The old file name, still read so an already-filled request is not asked again.</summary>
        private static string LegacyPath()
        {
            return Beside("wa-bridge-license-request.ini");
        }

        private static string Beside(string name)
        {
            // This is the same folder as H.Dir in the tests, so the tests and the manager see the
            // same INI files.
            return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), name);
        }

        public static string Read(string key, string fallback)
        {
            // A missing file, a missing key or any read error all give the fallback.
            try
            {
                string p = FilePath();
                // The old file is read only while the new one is absent. Once Save has written the
                // new file, the old one is never consulted again, even for keys the new file
                // lacks.
                if (!File.Exists(p)) p = LegacyPath();
                if (!File.Exists(p)) return fallback;
                foreach (string line in File.ReadAllLines(p))
                {
                    string t = line.Trim();
                    // Section headers are skipped rather than scoped, so the first matching key
                    // under any section wins.
                    if (t.Length == 0 || t.StartsWith(";") || t.StartsWith("[")) continue;
                    int eq = t.IndexOf('=');
                    // eq < 1 drops lines with no '=' and lines with an empty key. Key names match
                    // regardless of case.
                    if (eq < 1 || !string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                    return t.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return fallback;
        }

        public static void Save(string name, string mobile, string gateway, string licId)
        {
            // A failed save is swallowed; the details are simply not remembered.
            try
            {
                var lines = new System.Text.StringBuilder();
                lines.AppendLine("; wa-bridge Manager - remembered so you do not retype it.");
                lines.AppendLine("[Request]");
                lines.AppendLine("Name="    + name);
                lines.AppendLine("Mobile="  + mobile);
                lines.AppendLine("Gateway=" + gateway);
                lines.AppendLine("LicId="   + licId);
                // Api is set by hand and read by Send; rewriting the file must not lose it.
                string api = Read("Api", "");
                if (api.Length > 0) lines.AppendLine("Api=" + api);
                // Encoding.UTF8 writes a byte-order mark, which ReadAllLines strips; the first
                // line is a comment in any case.
                File.WriteAllText(FilePath(), lines.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
