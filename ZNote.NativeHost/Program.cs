/*
 * Entry point. It resolves the page (by default two folders above the executable) and parses the
 * options. If CachedHost.Launch returns true it exits at once; otherwise it calls
 * CachedHost.Recover. When no known browser is installed, it opens the page in the default
 * browser. In all other cases it starts a Host, opens the page in an app window with the port and
 * token in the query string, and serves until Host.Run returns. With --no-browser it only serves,
 * automatic updates are off, and errors go to standard error instead of a message box.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZNote.NativeHost {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            bool noBrowser = false;
            string info = null;
            try {
                string page = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Z Note.html"));
                // Every option must be known and complete; --page and --test-info each consume the
                // next argument.
                for (int i = 0; i < args.Length; i++) {
                    if (args[i] == "--no-browser") noBrowser = true;
                    else if (args[i] == "--page" && i + 1 < args.Length) page = Path.GetFullPath(args[++i]);
                    else if (args[i] == "--test-info" && i + 1 < args.Length) info = Path.GetFullPath(args[++i]);
                    else throw new ArgumentException("Unknown or incomplete Z Note host option.");
                }
                if (!File.Exists(page)) throw new FileNotFoundException("Z Note.html was not found. Keep the app folder beside Z Note.html.");
                if (info != null && !noBrowser) throw new ArgumentException("--test-info requires --no-browser.");
                if (!noBrowser && CachedHost.Launch(page)) return 0;
                if (!noBrowser) CachedHost.Recover(page);
                string browser = noBrowser ? null : FindBrowser();
                if (!noBrowser && browser == null) {
                    MessageBox.Show("Open Z Note with Chrome or Edge to keep the screen awake in the background. Z Note will now open in your default browser.", "Z Note", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
                    return 0;
                }
                using (Host host = new Host(page, !noBrowser)) {
                    // Example: port 51234 gives ?zn-awake-port=51234&zn-awake-token= followed by
                    // the 64-character token.
                    string query = "?zn-awake-port=" + host.Port.ToString(CultureInfo.InvariantCulture) + "&zn-awake-token=" + host.Token;
                    string app = new Uri(page).AbsoluteUri + query;
                    if (info != null) {
                        string contents = "{\"port\":" + host.Port.ToString(CultureInfo.InvariantCulture) + ",\"token\":\"" + host.Token + "\",\"protocol\":1,\"pid\":" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "}";
                        // CreateNew makes this fail when the info file already exists, instead of
                        // overwriting it; the failure then reaches the catch below.
                        using (FileStream output = new FileStream(info, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { byte[] bytes = Encoding.UTF8.GetBytes(contents); output.Write(bytes, 0, bytes.Length); }
                    }
                    // The host is created before the browser starts, so the URL can carry its port
                    // and token.
                    if (!noBrowser) Process.Start(new ProcessStartInfo(browser, "--app=\"" + app + "\"") { UseShellExecute = false });
                    host.Run();
                }
                return 0;
            } catch (Exception error) {
                // Any failure returns exit code 1.
                if (noBrowser) Console.Error.WriteLine(error.Message);
                else MessageBox.Show(error.Message, "Z Note could not open", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns the first executable that exists, checking a fixed list of install locations in
        /// order, or null when none exists.
        /// </summary>
        private static string FindBrowser() {
            string[] candidates = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe")
            };
            foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;
            return null;
        }
    }
}
