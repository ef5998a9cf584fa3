/*
 * Holds an exclusive lock for one folder until disposed, across threads and processes. The lock is
 * a file in the folder's state root, opened with no sharing and with its first byte locked; a
 * second holder waits, retrying every 50 ms, until the first one disposes its lock.
 */
using System;
using System.IO;
using System.Threading;

namespace ZNote.NativeHost {
    internal sealed class UpdateLock : IDisposable {
        private readonly FileStream file;

        internal UpdateLock(string directory) {
            string root = UpdateFiles.StateRoot(directory);
            UpdateFiles.CheckRedirects(root);
            Directory.CreateDirectory(root);
            string path = UpdateFiles.Under(root, "lock");
            while (true) {
                FileStream candidate = null;
                try {
                    candidate = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    candidate.Lock(0, 1);
                    file = candidate;
                    return;
                } catch (IOException) {
                    if (candidate != null) candidate.Dispose();
                    Thread.Sleep(50);
                }
            }
        }

        public void Dispose() { file.Dispose(); }
    }
}
