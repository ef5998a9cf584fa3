/*
 * Completes or undoes the update named by <stateRoot>/transaction.json, which the update session
 * writes before any file of the application folder changes. The record lists each file's relative
 * path and SHA-256; the new files wait in <stateRoot>/staging. Installing first copies every file
 * that will be replaced into <stateRoot>/backup (built under another name and renamed when
 * complete), then puts each staged file in place, skipping one that already holds its hash, so a
 * run after a crash at any point completes the same update. Rolling back puts the backups back and
 * deletes the files that the update added. Either way the record, staging and backups go last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ZNote.NativeHost {
    internal sealed class UpdateTransaction {
        private readonly string directory, stateRoot;

        internal UpdateTransaction(string applicationDirectory, string updateStateRoot) {
            directory = applicationDirectory; stateRoot = updateStateRoot;
        }

        /// <summary>
        /// Does nothing when no record exists. step, when set, is called with the relative path
        /// before each file of the application folder changes. An invalid record or a staged file
        /// that does not match its hash throws before any file changes.
        /// </summary>
        internal void Recover(bool rollBack, Action<string> step) {
            string record = Path.Combine(stateRoot, "transaction.json");
            if (!UpdateFiles.ReadAttributes(record).HasValue) return;
            Dictionary<string, object> data = UpdateFiles.Json(64 * 1024).Deserialize<Dictionary<string, object>>(File.ReadAllText(record));
            string staging = UpdateFiles.Under(stateRoot, "staging"), backup = UpdateFiles.Under(stateRoot, "backup"), partial = UpdateFiles.Under(stateRoot, "backup.tmp");
            List<string[]> files = new List<string[]>();
            foreach (object item in (IEnumerable)data["files"]) {
                IDictionary<string, object> entry = (IDictionary<string, object>)item;
                string path = UpdateFiles.Text(entry, "path"), hash = UpdateFiles.Text(entry, "hash");
                if (path == null || hash == null || !UpdateFiles.AllowSet.Contains(path)) throw new InvalidDataException("Invalid update record.");
                files.Add(new[] { path, hash });
            }
            if (rollBack) {
                // Without a complete backup folder no file of the application folder has changed.
                if (Directory.Exists(backup)) foreach (string[] file in files) {
                    string target = UpdateFiles.Under(directory, file[0]), saved = UpdateFiles.Under(backup, file[0]);
                    if (step != null) step(file[0]);
                    if (File.Exists(saved)) Place(saved, target);
                    else if (File.Exists(target)) File.Delete(target);
                }
                // The record goes first, so a crash here never leaves it naming missing staged files.
                File.Delete(record);
            } else {
                foreach (string[] file in files) {
                    if (!Holds(UpdateFiles.Under(directory, file[0]), file[1]) && !Holds(UpdateFiles.Under(staging, file[0]), file[1])) throw new InvalidDataException("A staged update file does not match its hash:\r\n" + file[0]);
                }
                if (!Directory.Exists(backup)) {
                    if (Directory.Exists(partial)) Directory.Delete(partial, true);
                    foreach (string[] file in files) {
                        string target = UpdateFiles.Under(directory, file[0]), saved = UpdateFiles.Under(partial, file[0]);
                        if (!File.Exists(target)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(saved));
                        UpdateFiles.CopyDurable(target, saved);
                    }
                    Directory.CreateDirectory(partial);
                    Directory.Move(partial, backup);
                }
                foreach (string[] file in files) {
                    string target = UpdateFiles.Under(directory, file[0]);
                    if (Holds(target, file[1])) continue;
                    if (step != null) step(file[0]);
                    Place(UpdateFiles.Under(staging, file[0]), target);
                }
            }
            foreach (string folder in new[] { staging, backup, partial }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
            File.Delete(record);
        }

        private static bool Holds(string path, string hash) { return File.Exists(path) && UpdateFiles.FileHash(path) == hash; }

        /// <summary>
        /// Copies source beside target under a unique temporary name, then swaps it in, so target
        /// never holds a partial copy.
        /// </summary>
        private static void Place(string source, string target) {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            UpdateFiles.CopyDurable(source, temporary);
            if (File.Exists(target)) File.Replace(temporary, target, null);
            else File.Move(temporary, target);
        }
    }
}
