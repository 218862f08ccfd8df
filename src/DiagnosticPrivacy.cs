/*
 * Keeps a per-folder opt-in for sharing diagnostics in a small text file, and strips the home
 * path, machine name and user name out of text. Allowed treats any doubt as no. SetAllowed writes
 * the preference through a temporary file. Redact and RedactBase64 do not look at the preference.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvaLio {
    public static class DiagnosticPrivacy {
        public const string Preference = ".valtario-diagnostics";
        public const int Disabled = -2;
        public static bool Allowed(string directory) {
            try {
                // A relative folder is refused, and a missing file makes FileInfo.Length throw,
                // which the catch turns into false.
                if (string.IsNullOrEmpty(directory) || !System.IO.Path.IsPathRooted(directory)) return false;
                string f = System.IO.Path.Combine(directory, Preference);
                if (new System.IO.FileInfo(f).Length > 128) return false;
                // The decoder throws on invalid UTF-8, and only the exact on-text with LF endings
                // passes, so CRLF endings or extra spaces read as not allowed.
                return new System.Text.UTF8Encoding(false, true).GetString(System.IO.File.ReadAllBytes(f)) == "v=1\nshare=on\n";
            } catch (Exception) { return false; }
        }
        public static void SetAllowed(string directory, bool enabled) {
            System.IO.Directory.CreateDirectory(directory);
            string final = System.IO.Path.Combine(directory, Preference);
            // Each call gets its own temp name, opened with CreateNew. Flush(true) pushes the
            // bytes to disk before the swap.
            string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var s = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
                                                        System.IO.FileShare.None)) {
                    byte[] b = System.Text.Encoding.ASCII.GetBytes(enabled ? "v=1\nshare=on\n" : "v=1\nshare=off\n");
                    s.Write(b, 0, b.Length);
                    s.Flush(true);
                }
                if (System.IO.File.Exists(final)) System.IO.File.Replace(temp, final, null);
                else System.IO.File.Move(temp, final);
            } finally {
                // A temp file is still here only when Replace or Move threw, and then it is
                // removed.
                if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
            }
        }
        public static string Redact(string text) {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The home path comes first, in both slash forms, so a home path that contains the
            // user name becomes [home] before [user] is applied. All matches ignore case.
            string[] from = { home, home.Replace('\\', '/'), Environment.MachineName, Environment.UserName };
            string[] into = { "[home]", "[home]", "[machine]", "[user]" };
            for (int i = 0; i < from.Length; i++) {
                if (!string.IsNullOrEmpty(from[i]) && from[i] != "\\" && from[i] != "/")
                    text = System.Text.RegularExpressions.Regex.Replace(text ?? "", Regex.Escape(from[i]), m => into[i],
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return text ?? "";
        }
        public static string RedactBase64(string value) {
            return string.IsNullOrEmpty(value) ? ""
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(Redact(Encoding.UTF8.GetString(Convert.FromBase64String(value)))));
        }
    }
}
