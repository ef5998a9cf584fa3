/*
 * Shared helpers for automatic updates: the fixed list of files an update may touch, hashing,
 * per-install state folders, path containment and reparse-point checks, durable file writes, and
 * parsing of versions and JSON fields. Under, CheckRedirects and the durable writers work
 * together, so a write target lies inside the given root and no existing component of its path is
 * a reparse point that fails the tag check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ZNote.NativeHost {
    internal static class UpdateFiles {
        /// <summary>
        /// Relative paths use forward slashes. AllowSet offers an ordinal, case-sensitive lookup
        /// over the same list.
        /// </summary>
        internal static readonly string[] Allowed = {
            "VERSION.txt", "CHANGELOG.md", "Z Note.html", "Open Z Note.cmd", "START HERE.txt",
            "Z Note.exe", "app/css/board.css", "app/css/note.css", "app/css/shell.css", "app/css/snip.css",
            "app/css/theme.css", "app/css/todo.css", "app/img/icon.ico", "app/img/icon.png",
            "app/js/awake-native.js", "app/js/awake.js", "app/js/board.js", "app/js/db.js", "app/js/home.js",
            "app/js/icons.js", "app/js/main.js", "app/js/note.js", "app/js/search.js", "app/js/settings.js",
            "app/js/setup.js", "app/js/shell.js", "app/js/snip.js", "app/js/source-folder.js", "app/js/store.js",
            "app/js/sync.js", "app/js/templates.js", "app/js/todo.js", "app/js/ui.js", "app/js/updates.js",
            "app/js/update-native.js", "app/js/util.js", "app/js/version.js", "app/native/ZNoteHost.exe"
        };
        internal static readonly HashSet<string> AllowSet = new HashSet<string>(Allowed, StringComparer.Ordinal);

        /// <summary>
        /// Returns a new serializer on each call, limited to maximum characters of JSON and 256
        /// nesting levels.
        /// </summary>
        internal static JavaScriptSerializer Json(int maximum) {
            return new JavaScriptSerializer { MaxJsonLength = maximum, RecursionLimit = 256 };
        }

        internal static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }

        internal static string FileHash(string path) {
            using (SHA256 sha = SHA256.Create())
            using (Stream source = File.OpenRead(path)) return Hex(sha.ComputeHash(source));
        }

        /// <summary>
        /// Lowercase hex digits with no separators, so a SHA-256 hash becomes 64 characters.
        /// </summary>
        private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Normalises the root to a full path without a trailing separator and in upper case before
        /// hashing, so C:\App and c:\app\ give the same key.
        /// </summary>
        internal static string InstallKey(string root) {
            return Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()));
        }

        /// <summary>
        /// Each install gets its own folder under local application data, named by InstallKey.
        /// </summary>
        internal static string StateRoot(string root) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Z Note", "Updates", InstallKey(root));
        }

        internal static string Under(string root, string relative) {
            // The trailing separator stops a sibling such as C:\AppOld from passing as inside
            // C:\App.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves dotted segments before the prefix test, so a relative path like
            // ../x that leaves root throws.
            string target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new IOException("An update path is outside its application folder.");
            CheckRedirects(target);
            return target;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AttributeTag { internal uint Attributes, Tag; }

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int type, out AttributeTag info, uint size);

        /// <summary>
        /// Walks from the full path up to the drive root and skips components that do not exist, so
        /// a file not yet created passes. Each existing component marked as a reparse point is
        /// opened and its tag read. The method throws if the open fails, the read fails, or the
        /// tested tag bit is set.
        /// </summary>
        internal static void CheckRedirects(string path) {
            string current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                    using (SafeFileHandle handle = CreateFile(current, 0,
                        7u, IntPtr.Zero,
                        3u, 0x02200000u,
                        IntPtr.Zero)) {
                        AttributeTag tag;
                        if (handle.IsInvalid || !GetFileInformationByHandleEx(handle, 9, out tag, 8) || (tag.Tag & 0x20000000u) != 0) throw new IOException("Automatic updates cannot write through a linked folder or file. Use a normal local folder.");
                    }
                }
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// CreateNew refuses to overwrite an existing file, and Flush(true) writes the bytes
        /// through to disk before returning.
        /// </summary>
        internal static void WriteDurable(string path, byte[] bytes) {
            CheckRedirects(path);
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
        }
        internal static void CopyDurable(string source, string destination) {
            CheckRedirects(source); CheckRedirects(destination);
            using (Stream input = File.OpenRead(source)) using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
        }
        internal static FileAttributes? ReadAttributes(string path) {
            // null means the path does not exist; other errors propagate.
            try { return File.GetAttributes(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
        }


        /// <summary>
        /// Writes a uniquely named temporary file beside the target, then swaps it in with
        /// File.Replace, or moves it when no target exists yet, so the new text reaches path only
        /// after it is fully written and flushed.
        /// </summary>
        internal static void AtomicText(string path, string text) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            WriteDurable(temporary, Encoding.UTF8.GetBytes(text));
            if (File.Exists(path)) { CheckRedirects(path); File.Replace(temporary, path, null); }
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Accepts only three dot-separated decimal parts without leading zeros and compares them
        /// numerically, part by part. For example, 1.10.0 against 1.9.5 returns a positive result
        /// at the second part. A part too large for Int64 throws.
        /// </summary>
        internal static int CompareVersions(string left, string right) {
            string pattern = @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$";
            if (left == null || right == null || !Regex.IsMatch(left, pattern) || !Regex.IsMatch(right, pattern)) throw new InvalidDataException("Invalid application version.");
            string[] one = left.Split('.'), two = right.Split('.');
            for (int index = 0; index < 3; index++) {
                long a, b;
                if (!Int64.TryParse(one[index], out a) || !Int64.TryParse(two[index], out b)) throw new InvalidDataException("Invalid application version.");
                if (a != b) return a.CompareTo(b);
            }
            return 0;
        }

        internal static string Text(IDictionary<string, object> data, string key) {
            object value;
            // Returns null when the key is missing or its value is not a string.
            return data.TryGetValue(key, out value) ? value as string : null;
        }
        internal static long Integer(IDictionary<string, object> data, string key) {
            object value;
            // Requires an int or long value. A missing key, or any other value type such as a
            // fractional number, throws.
            if (!data.TryGetValue(key, out value) || !(value is int || value is long)) throw new InvalidDataException("Invalid update message.");
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
    }
}
