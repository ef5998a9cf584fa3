/*
 * Runs the built host executable as a separate process and checks its command-line handling, the
 * --test-info file it writes, and a normal start. That start goes through the per-build cache, a
 * pending update, the app window and the awake socket. Results are read from the process's
 * standard output and error streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZNote.NativeHost;

namespace ZNote.Tests {
    public class ProgramTests {
        private static readonly string HostProgram = Path.Combine(Support.Portable, "app", "native", "ZNoteHost.exe");

        // Options that are unknown, incomplete or in conflict end with a message and exit 1.
        [Fact]
        public void BadOptionsAreRefused() {
            // Each case pairs arguments with the start of the expected error; the last one points
            // --test-info at a file that already exists, and its empty prefix means only the exit
            // code is checked.
            string root = Support.Folder("Z Note.html", "taken.json"), page = "\"" + Path.Combine(root, "Z Note.html") + "\"";
            string[][] cases = {
                new[] { "--no-browser --page " + page + " --fast", "Unknown or incomplete Z Note host option." },
                new[] { "--no-browser --page", "Unknown or incomplete Z Note host option." },
                new[] { "--no-browser --page \"" + Path.Combine(root, "missing.html") + "\"", "Z Note.html was not found. Keep the app folder beside Z Note.html." },
                new[] { "--no-browser --page " + page + " --test-info \"" + Path.Combine(root, "taken.json") + "\"", "" }
            };
            foreach (string[] item in cases)
            using (Process host = Support.Start(HostProgram, item[0])) {
                // Reading the error stream to its end before waiting keeps a full pipe from
                // stalling the process.
                string error = host.StandardError.ReadToEnd();
                Assert.True(host.WaitForExit(30000));
                Assert.Equal(1, host.ExitCode);
                Assert.StartsWith(item[1], error);
            }
        }

        // Through the program, --test-info describes the server it started.
        [Fact]
        public void TestInfoNamesTheServer() {
            string root = Support.Folder("Z Note.html"), info = Path.Combine(root, "info.json");
            using (Process host = Support.Start(HostProgram, "--no-browser --page \"" + Path.Combine(root, "Z Note.html") + "\" --test-info \"" + info + "\"")) {
                // With --no-browser the host keeps serving, so it is killed in the finally whether
                // or not the assertions pass.
                try {
                    // Polls for up to 300 × 100 ms = 30 s until the file exists and ends with its
                    // closing brace, so it is not read half-written.
                    for (int wait = 0; !(File.Exists(info) && File.ReadAllText(info).EndsWith("}")) && wait < 300; wait++) Thread.Sleep(100);
                    Match match = Regex.Match(File.ReadAllText(info), "^\\{\"port\":([0-9]+),\"token\":\"([0-9a-f]{64})\",\"protocol\":1,\"pid\":" + host.Id + "\\}$");
                    Assert.True(match.Success);
                    using (Client client = new Client(int.Parse(match.Groups[1].Value), "/awake/" + match.Groups[2].Value)) {
                        client.Text();
                        client.Send("start");
                        Assert.Contains("\"active\":true", client.Text());
                    }
                } finally { host.Kill(); }
            }
        }

        // A normal start waits for the cache lock, runs from its cached copy,
        // completes a pending update, then opens the app window and serves.
        [Fact]
        public void NormalStartRunsFromTheCache() {
            string root = Support.Folder("Z Note.html");
            // Leaves a pending transaction in the folder's state root, which the start must
            // complete to version 1.0.1 with an added CHANGELOG.md.
            TransactionTests.Prepare(root, UpdateFiles.StateRoot(root));
            // The cache folder is named by the hash of the host executable; clearing it makes the
            // start copy the program afresh.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Z Note", "Host", UpdateFiles.FileHash(HostProgram));
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
            Directory.CreateDirectory(cache);
            Process host;
            // While the test holds the cache folder's lock, the started host must wait rather than
            // exit, so it is still running after 4 s.
            using (new UpdateLock(cache)) {
                host = Support.Start(HostProgram, "--page \"" + Path.Combine(root, "Z Note.html") + "\"");
                Thread.Sleep(4000);
                Assert.False(host.HasExited);
            }
            using (host) {
                // Once the lock is released the started process exits with 0, yet the awake socket
                // below is still served.
                Assert.True(host.WaitForExit(30000));
                Assert.Equal(0, host.ExitCode);
                // The cached copy holds the same bytes as the built host, since its hash matches
                // the folder name.
                Assert.Equal(Path.GetFileName(cache), UpdateFiles.FileHash(Path.Combine(cache, "ZNoteHost.exe")));
                // The first output line shows the browser opened with --app and the page URI
                // carrying the awake port and a 64-digit hex token, which the test then connects
                // with.
                Match match = Regex.Match(host.StandardOutput.ReadLine(), "^chrome stand-in: --app=" + Regex.Escape(new Uri(Path.Combine(root, "Z Note.html")).AbsoluteUri) + "\\?zn-awake-port=([0-9]+)&zn-awake-token=([0-9a-f]{64})$");
                Assert.True(match.Success);
                Assert.Equal("1.0.1\n", File.ReadAllText(Path.Combine(root, "VERSION.txt")));
                Assert.Equal("added", File.ReadAllText(Path.Combine(root, "CHANGELOG.md")));
                Assert.False(File.Exists(Path.Combine(UpdateFiles.StateRoot(root), "transaction.json")));
                using (Client client = new Client(int.Parse(match.Groups[1].Value), "/awake/" + match.Groups[2].Value)) {
                    client.Text();
                    client.Send("start");
                    Assert.Contains("\"active\":true", client.Text());
                    // Starting Keep Awake writes this execution-state call to the error stream.
                    Assert.Equal("kernel32 stand-in: SetThreadExecutionState 0x80000000 -> 0x80000003", host.StandardError.ReadLine());
                }
            }
        }
    }
}
