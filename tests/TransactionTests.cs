/*
 * These tests drive recovery of an interrupted update and check the file lock. Prepare builds an
 * app folder at 1.0.0 and a state folder holding transaction.json plus staged copies for 1.0.1.
 * Each test then calls Recover on an UpdateTransaction over the two folders. In these tests,
 * passing false finishes the install and passing true undoes it. The asserts check the app files
 * and whether the state folder ends up empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using ZNote.NativeHost;

namespace ZNote.Tests {
    public class TransactionTests {
        /// <summary>
        /// An app folder at 1.0.0 and, in stateRoot, a record and staged files for 1.0.1 that
        /// change VERSION.txt and app/js/main.js and add CHANGELOG.md.
        /// </summary>
        internal static string Prepare(string root, string stateRoot, string changelogPath = "CHANGELOG.md", string staged = "added") {
            Support.Write(Path.Combine(root, "VERSION.txt"), "1.0.0\n");
            Support.Write(Path.Combine(root, "app", "js", "main.js"), "old");
            string[] files = { "VERSION.txt", "1.0.1\n", "app/js/main.js", "new", changelogPath, "added" };
            string record = "";
            // files holds path and contents pairs, so index steps by 2, and index 4 is the
            // changelog entry.
            for (int index = 0; index < files.Length; index += 2) {
                record += (index == 0 ? "" : ",") + "{\"path\":\"" + files[index] + "\",\"hash\":\"" + Support.Hash(files[index + 1]) + "\"}";
                Support.Write(Path.Combine(stateRoot, "staging", files[index]), index == 4 ? staged : files[index + 1]);
            }
            // The record takes the form {"version":"1.0.1","files":[{"path":...,"hash":...},...]}.
            Support.Write(Path.Combine(stateRoot, "transaction.json"), "{\"version\":\"1.0.1\",\"files\":[" + record + "]}");
            return root;
        }

        /// <summary>
        /// Returns null for a missing file, so tests can assert that a file is absent.
        /// </summary>
        private static string Read(string root, string path) { return File.Exists(Path.Combine(root, path)) ? File.ReadAllText(Path.Combine(root, path)) : null; }

        /// <summary>
        /// The callback receives each path and throws on main.js. The asserts then show that
        /// VERSION.txt was already replaced while main.js was still old, which leaves a
        /// half-applied install.
        /// </summary>
        private static UpdateTransaction StoppedMidway(string root, string stateRoot) {
            UpdateTransaction transaction = new UpdateTransaction(Prepare(root, stateRoot), stateRoot);
            Assert.Throws<TimeoutException>(() => transaction.Recover(false, path => { if (path == "app/js/main.js") throw new TimeoutException(); }));
            Assert.Equal("1.0.1\n", Read(root, "VERSION.txt"));
            Assert.Equal("old", Read(root, "app/js/main.js"));
            return transaction;
        }

        [Fact]
        public void StoppedInstallIsCompleted() {
            string root = Support.Folder(), stateRoot = Support.Folder();
            // A second Recover with no callback must finish from that midway state.
            StoppedMidway(root, stateRoot).Recover(false, null);
            Assert.Equal("1.0.1\n", Read(root, "VERSION.txt"));
            Assert.Equal("new", Read(root, "app/js/main.js"));
            Assert.Equal("added", Read(root, "CHANGELOG.md"));
            // Success must also clear the state folder completely.
            Assert.Empty(Directory.GetFileSystemEntries(stateRoot));
        }

        [Fact]
        public void StoppedInstallIsUndone() {
            string root = Support.Folder(), stateRoot = Support.Folder();
            StoppedMidway(root, stateRoot).Recover(true, null);
            Assert.Equal("1.0.0\n", Read(root, "VERSION.txt"));
            Assert.Equal("old", Read(root, "app/js/main.js"));
            Assert.Null(Read(root, "CHANGELOG.md"));
            Assert.Empty(Directory.GetFileSystemEntries(stateRoot));
        }

        [Fact]
        public void InvalidRecordsChangeNothing() {
            // One case records an extra path, and the other stages changelog contents that do not
            // match their hash.
            foreach (string[] broken in new[] { new[] { "app/evil.js", "added" }, new[] { "CHANGELOG.md", "tampered" } }) {
                string root = Support.Folder(), stateRoot = Support.Folder();
                UpdateTransaction transaction = new UpdateTransaction(Prepare(root, stateRoot, broken[0], broken[1]), stateRoot);
                Assert.Throws<InvalidDataException>(() => transaction.Recover(false, null));
                Assert.Equal("1.0.0\n", Read(root, "VERSION.txt"));
                // After a rejected record, both the app files and the record must be left in
                // place.
                Assert.True(File.Exists(Path.Combine(stateRoot, "transaction.json")));
            }
        }

        // Through the kernel32 stand-in, a symbolic link is a reparse point that updates refuse.
        [Fact]
        public void LinkedFolderIsRefusedAndRolledBack() {
            string root = Support.Folder(), link = root + "-link", stateRoot = Support.Folder();
            // Builds the link with ln -s, so the test needs a Unix system.
            Process.Start("ln", "-s '" + root + "' '" + link + "'").WaitForExit();
            UpdateTransaction transaction = new UpdateTransaction(Prepare(link, stateRoot), stateRoot);
            Assert.Contains("linked folder", Assert.Throws<IOException>(() => transaction.Recover(false, null)).Message);
            // Even though going forward is refused, undoing through the same link must still
            // restore 1.0.0.
            transaction.Recover(true, null);
            Assert.Equal("1.0.0\n", Read(root, "VERSION.txt"));
            Assert.Empty(Directory.GetFileSystemEntries(stateRoot));
        }

        [Fact]
        public void LockWaitsForItsHolder() {
            string root = Support.Folder();
            bool taken = false;
            Thread other;
            using (new UpdateLock(root)) {
                other = new Thread(() => { using (new UpdateLock(root)) taken = true; });
                other.Start();
                // While the first lock is held, the second thread must still be blocked after 300
                // ms. Once the lock is disposed, that thread gets through within the 5-second
                // join.
                Thread.Sleep(300);
                Assert.False(taken);
            }
            Assert.True(other.Join(5000));
            Assert.True(taken);
        }
    }
}
