/*
 * Serves one update connection. Ready reports the installed version; Handle takes the page's
 * messages: begin names a newer version's files, chunk delivers each file's bytes in order into
 * the state root's staging folder, and commit writes the transaction record and installs it under
 * the application folder's lock, rolling back if installing fails. Every message is answered, and
 * a refused or malformed one is answered with an error that also drops the unfinished update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ZNote.NativeHost {
    internal sealed class UpdateSession : IDisposable {
        private readonly string directory, stateRoot, staging;
        private readonly bool automatic;
        private readonly Action<Dictionary<string, object>> send;
        private readonly Action<string> step;
        /// <summary>
        /// The begun version, or null when no update is unfinished. files keeps the order of the
        /// begin message; received and total count bytes over all of them.
        /// </summary>
        private string version;
        private Dictionary<string, Incoming> files;
        private long received, total;

        internal UpdateSession(string page, bool automaticUpdates, Action<Dictionary<string, object>> sender, Action<string> installStep) {
            directory = Path.GetDirectoryName(Path.GetFullPath(page));
            stateRoot = UpdateFiles.StateRoot(directory);
            staging = Path.Combine(stateRoot, "staging");
            automatic = automaticUpdates; send = sender; step = installStep;
        }

        private string Installed() { return File.ReadAllText(Path.Combine(directory, "VERSION.txt")).Trim(); }

        private static Dictionary<string, object> Message(string type) { return new Dictionary<string, object> { { "type", type } }; }

        internal void Ready() {
            Dictionary<string, object> message = Message("ready");
            message["protocol"] = 1; message["automatic"] = automatic; message["version"] = Installed();
            send(message);
        }

        /// <summary>
        /// Any failure, including malformed JSON, becomes an error reply; only a failure to send
        /// reaches the caller.
        /// </summary>
        internal void Handle(string text) {
            Dictionary<string, object> reply;
            try {
                Dictionary<string, object> data = UpdateFiles.Json(48 * 1024).Deserialize<Dictionary<string, object>>(text);
                string type = UpdateFiles.Text(data, "type");
                if (type == "begin") reply = Begin(data);
                else if (type == "chunk") reply = Chunk(data);
                else if (type == "commit") reply = Commit();
                else throw new InvalidDataException("Invalid update message.");
            } catch (Exception error) {
                Drop();
                reply = Message("error");
                reply["message"] = error.Message;
            }
            send(reply);
        }

        private Dictionary<string, object> Begin(Dictionary<string, object> data) {
            if (!automatic) throw new InvalidOperationException("Automatic updates are off.");
            string next = UpdateFiles.Text(data, "version");
            if (UpdateFiles.CompareVersions(next, Installed()) <= 0) throw new InvalidDataException("The update is not newer than the installed version.");
            Dictionary<string, Incoming> list = new Dictionary<string, Incoming>(StringComparer.Ordinal);
            long sum = 0;
            object entries;
            if (!data.TryGetValue("files", out entries) || !(entries is IEnumerable)) throw new InvalidDataException("Invalid update message.");
            foreach (object item in (IEnumerable)entries) {
                IDictionary<string, object> entry = item as IDictionary<string, object>;
                if (entry == null) throw new InvalidDataException("Invalid update message.");
                string path = UpdateFiles.Text(entry, "path"), hash = UpdateFiles.Text(entry, "hash");
                long size = UpdateFiles.Integer(entry, "size");
                if (path == null || !UpdateFiles.AllowSet.Contains(path) || list.ContainsKey(path)) throw new InvalidDataException("An update path is not allowed.");
                if (size < 0 || hash == null || !Regex.IsMatch(hash, "^[0-9a-f]{64}$")) throw new InvalidDataException("Invalid update message.");
                list.Add(path, new Incoming { Size = size, Hash = hash });
                sum = checked(sum + size);
            }
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            UpdateFiles.CheckRedirects(staging);
            Directory.CreateDirectory(staging);
            version = next; files = list; received = 0; total = sum;
            foreach (KeyValuePair<string, Incoming> file in files) if (file.Value.Size == 0) Finish(file.Key, file.Value);
            return Progress();
        }

        private Dictionary<string, object> Chunk(Dictionary<string, object> data) {
            Incoming file;
            string path = UpdateFiles.Text(data, "path");
            if (version == null || path == null || !files.TryGetValue(path, out file)) throw new InvalidDataException("Invalid update message.");
            long offset = UpdateFiles.Integer(data, "offset");
            byte[] bytes = Convert.FromBase64String(UpdateFiles.Text(data, "data"));
            if (offset != file.Data.Length || checked(offset + bytes.Length) > file.Size) throw new InvalidDataException("An update chunk is out of order or too large.");
            file.Data.Write(bytes, 0, bytes.Length);
            received = checked(received + bytes.Length);
            if (file.Data.Length == file.Size) Finish(path, file);
            return Progress();
        }

        private Dictionary<string, object> Progress() {
            Dictionary<string, object> message = Message("progress");
            message["received"] = received; message["total"] = total;
            return message;
        }

        /// <summary>
        /// Checks a complete file against its hash and writes it to staging.
        /// </summary>
        private void Finish(string path, Incoming file) {
            byte[] bytes = file.Data.ToArray();
            if (UpdateFiles.Hash(bytes) != file.Hash) throw new InvalidDataException("An update file does not match its hash:\r\n" + path);
            string target = UpdateFiles.Under(staging, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            UpdateFiles.WriteDurable(target, bytes);
            file.Done = true;
        }

        /// <summary>
        /// From the record on, the staging folder belongs to the transaction, so the update is no
        /// longer dropped here even if installing fails.
        /// </summary>
        private Dictionary<string, object> Commit() {
            if (version == null) throw new InvalidDataException("No update has begun.");
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
            foreach (KeyValuePair<string, Incoming> file in files) {
                if (!file.Value.Done) throw new InvalidDataException("The update is incomplete.");
                entries.Add(new Dictionary<string, object> { { "path", file.Key }, { "hash", file.Value.Hash } });
            }
            string installed = version;
            using (new UpdateLock(directory)) {
                UpdateFiles.AtomicText(Path.Combine(stateRoot, "transaction.json"), UpdateFiles.Json(64 * 1024).Serialize(new Dictionary<string, object> { { "version", installed }, { "files", entries } }));
                version = null; files = null;
                UpdateTransaction transaction = new UpdateTransaction(directory, stateRoot);
                try { transaction.Recover(false, step); }
                catch (Exception) { transaction.Recover(true, step); throw; }
            }
            Dictionary<string, object> message = Message("installed");
            message["version"] = installed;
            return message;
        }

        /// <summary>
        /// Forgets an unfinished update and deletes its staging folder.
        /// </summary>
        private void Drop() {
            if (version == null) return;
            version = null; files = null;
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }

        public void Dispose() { Drop(); }

        private sealed class Incoming {
            internal long Size;
            internal string Hash;
            internal readonly MemoryStream Data = new MemoryStream();
            internal bool Done;
        }
    }
}
