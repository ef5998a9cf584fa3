/*
 * Tests the portable launcher both as the built executable and through its Launcher methods. It
 * starts the helper from app/native with the page, falls back to a browser only when the helper is
 * missing, and reports any other broken folder layout as an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using ZNote.PortableLauncher;

namespace ZNote.Tests {
    public class LauncherTests {
        // The built launcher, copied into a portable folder, starts the helper there.
        [Fact]
        public void StartsTheHelperWithThePage() {
            string root = Support.Folder("Z Note.html");
            string helper = Path.Combine(root, "app", "native", "ZNoteHost.exe"), seen = Path.Combine(root, "seen");
            // The helper is a shell script that writes its working folder and arguments to seen,
            // so the test can see how the launcher started it.
            Support.Write(helper, "#!/bin/sh\necho \"$PWD $*\" > '" + seen + "'\n");
            Process.Start("chmod", "+x '" + helper + "'").WaitForExit();
            File.Copy(Path.Combine(Support.Portable, "Z Note.exe"), Path.Combine(root, "Z Note.exe"));
            using (Process launcher = Support.Start(Path.Combine(root, "Z Note.exe"), "")) {
                Assert.True(launcher.WaitForExit(30000));
                Assert.Equal(0, launcher.ExitCode);
            }
            // The helper may still be running after the launcher exits, so the test polls for up
            // to 100 × 100 ms = 10 s.
            for (int wait = 0; !File.Exists(seen) && wait < 100; wait++) System.Threading.Thread.Sleep(100);
            // The helper runs in the portable folder and receives --page with the page's full
            // path.
            Assert.Equal(root + " --page " + Path.Combine(root, "Z Note.html"), File.ReadAllText(seen).Trim());
        }

        // A missing helper switches to browser mode, with the first browser found in order.
        [Fact]
        public void MissingHelperOpensThePageInABrowser() {
            string root = Support.Folder("Z Note.html", "chrome.exe", "msedge.exe");
            Assert.Throws<MissingHelperException>(() => Launcher.StartInfo(root));
            // Both msedge.exe and chrome.exe exist, yet msedge.exe is returned because it comes
            // first in the list; missing.exe is passed over.
            string browser = Launcher.FindBrowser(new[] { Path.Combine(root, "missing.exe"), Path.Combine(root, "msedge.exe"), Path.Combine(root, "chrome.exe") });
            Assert.Equal(Path.Combine(root, "msedge.exe"), browser);
            ProcessStartInfo info = Launcher.BrowserStartInfo(root, browser);
            Assert.Equal("--app=\"" + new Uri(Path.Combine(root, "Z Note.html")).AbsoluteUri + "\"", info.Arguments);
            Assert.False(info.UseShellExecute);
            Assert.Null(Launcher.FindBrowser(new[] { Path.Combine(root, "missing.exe") }));
            // With no browser found, the page's file URI is opened through the shell instead.
            info = Launcher.BrowserStartInfo(root, null);
            Assert.True(info.UseShellExecute);
            Assert.Equal(new Uri(Path.Combine(root, "Z Note.html")).AbsoluteUri, info.FileName);
        }

        // Each broken layout is an error, never browser mode.
        [Fact]
        public void BrokenLayoutsAreErrors() {
            string root = Support.Folder();
            // With no page, the error is some FileNotFoundException other than the missing-helper
            // case, so no browser mode follows.
            Exception missingPage = Assert.ThrowsAny<FileNotFoundException>(() => Launcher.StartInfo(root));
            Assert.IsNotType<MissingHelperException>(missingPage);
            Directory.CreateDirectory(Path.Combine(root, "Z Note.html"));
            Assert.Contains("page path is a folder", Assert.Throws<IOException>(() => Launcher.StartInfo(root)).Message);
            Directory.Delete(Path.Combine(root, "Z Note.html"));
            Support.Write(Path.Combine(root, "Z Note.html"), "");
            // A file at app/native blocks the helper's folder.
            Support.Write(Path.Combine(root, "app", "native"), "");
            Assert.Contains("occupied by a file", Assert.Throws<IOException>(() => Launcher.StartInfo(root)).Message);
            File.Delete(Path.Combine(root, "app", "native"));
            Directory.CreateDirectory(Path.Combine(root, "app", "native", "ZNoteHost.exe"));
            Assert.Contains("helper path is a folder", Assert.Throws<IOException>(() => Launcher.StartInfo(root)).Message);
            // A candidate that is a folder is an error rather than skipped, even though the next
            // candidate is a file.
            Assert.Throws<IOException>(() => Launcher.FindBrowser(new[] { Path.Combine(root, "app"), Path.Combine(root, "Z Note.html") }));
        }
    }
}
