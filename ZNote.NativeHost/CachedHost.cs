/*
 * Copies the running executable into a per-user folder named by its own hash, verifies it there
 * and starts that copy hidden for a page; Recover completes an update only when a transaction
 * record exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZNote.NativeHost
{
    internal static class CachedHost
    {
        internal static bool Launch(string page)
        {
            string path = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            string hash = UpdateFiles.FileHash(path);
            string exeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Z Note",
                "Host",
                hash
            );
            UpdateFiles.CheckRedirects(exeDir);
            Directory.CreateDirectory(exeDir);
            string exe = UpdateFiles.Under(exeDir, "ZNoteHost.exe");
            // Already running from the cache, so returning false tells the caller not to relaunch,
            // which would otherwise repeat forever.
            if (string.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            // The lock serializes launches that share this folder, so two processes never race to
            // create the same cached file.
            using (new UpdateLock(exeDir)) {
                if (!File.Exists(exe)) {
                    // A unique temporary name keeps a partial copy from ever appearing as the
                    // final executable until its hash matches.
                    string copy = exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.Copy(path, copy, false);
                    if (UpdateFiles.FileHash(copy) != hash) {
                        throw new IOException("The Windows helper copy could not be verified.");
                    }
                    File.Move(copy, exe);
                }
                // An existing cached file is rechecked too, since it may differ from the running
                // executable.
                if (UpdateFiles.FileHash(exe) != hash) {
                    throw new IOException("The Windows helper cache could not be verified.");
                }
            }
            ProcessStartInfo start = new ProcessStartInfo(exe, "--page \"" + page + "\"");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(start);
            return true;
        }

        internal static void Recover(string page)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(page));
            string stateRoot = UpdateFiles.StateRoot(directory);
            string transaction = Path.Combine(stateRoot, "transaction.json");
            // No readable transaction attributes means nothing is pending, so no lock is taken.
            if (!UpdateFiles.ReadAttributes(transaction).HasValue) {
                return;
            }
            using (new UpdateLock(directory)) {
                new UpdateTransaction(directory, stateRoot).Recover(false, null);
            }
        }
    }

    internal static class Native
    {
        internal const uint Continuous = 0x80000000;
        /// <summary>
        /// Includes the Continuous bit, so the request stays in effect until it is cleared by
        /// passing Continuous alone.
        /// </summary>
        internal const uint Required = 0x80000001 | 0x00000002;

        [DllImport("kernel32.dll")]
        internal static extern uint SetThreadExecutionState(uint flags);
    }
}
