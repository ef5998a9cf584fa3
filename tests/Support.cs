// Test helpers: temporary folders, the built programs in out/portable, and a hand-made WebSocket
// client that can also send what a browser never would.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;
using ZNote.NativeHost;

namespace ZNote.Tests {
    internal static class Support {
        /// <summary>
        /// Uses the ZNOTE_OUT variable when it is set, or else "../out", which resolves against the
        /// test run's working directory; with the variable unset this gives "../out/portable".
        /// </summary>
        internal static readonly string Portable = Path.Combine(Environment.GetEnvironmentVariable("ZNOTE_OUT") ?? "../out", "portable");

        /// <summary>
        /// Each call makes a new folder named "znote-" plus a 32-digit hex GUID, so tests never
        /// share state. Every relative path given gets the contents "1.0.0\n", and Write creates
        /// any subfolders the path needs. The folder is not removed afterwards.
        /// </summary>
        internal static string Folder(params string[] files) {
            string root = Path.Combine(Path.GetTempPath(), "znote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            foreach (string file in files) Write(Path.Combine(root, file), "1.0.0\n");
            return root;
        }

        /// <summary>
        /// Creating the parent first lets nested paths such as app/js/main.js be written into a
        /// fresh folder.
        /// </summary>
        internal static void Write(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes through UpdateFiles.Hash, the same function the host code
        /// exposes, so records built here use its format.
        /// </summary>
        internal static string Hash(string text) {
            return UpdateFiles.Hash(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Starts a program with its output read by the caller; data, when set, becomes its
        /// LocalApplicationData.
        /// </summary>
        internal static Process Start(string program, string arguments, string data = null) {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // On Linux, .NET derives LocalApplicationData from XDG_DATA_HOME, so setting this
            // redirects the program's data folder.
            if (data != null) start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            return Process.Start(start);
        }
    }

    internal sealed class Client : IDisposable {
        private readonly TcpClient tcp;
        internal readonly NetworkStream Stream;
        internal readonly string Status;

        /// <summary>
        /// Sends the handshake with the given header lines, or with valid ones, and keeps the
        /// reply's status line.
        /// </summary>
        internal Client(int port, string path, string headers = null) {
            tcp = new TcpClient("127.0.0.1", port);
            Stream = tcp.GetStream();
            // With a 10-second limit, a host that never answers fails the test with an IOException
            // instead of hanging it.
            Stream.ReadTimeout = 10000;
            // The key is a fixed 16-byte value in base64, the length the protocol requires.
            // Passing headers replaces this whole block, so tests can omit or corrupt any header.
            headers = headers ?? "Host: 127.0.0.1:" + port + "\r\nOrigin: null\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + Convert.ToBase64String(new byte[16]) + "\r\nSec-WebSocket-Version: 13\r\n";
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\n" + headers + "\r\n");
            Stream.Write(request, 0, request.Length);
            StringBuilder reply = new StringBuilder();
            // Reading one byte at a time stops exactly at the blank line that ends the headers, so
            // no byte of a later frame is consumed here.
            while (!reply.ToString().EndsWith("\r\n\r\n")) {
                int value = Stream.ReadByte();
                if (value < 0) throw new IOException("The host closed the connection.");
                reply.Append((char)value);
            }
            // Keeps only the first line, for example "HTTP/1.1 101 Switching Protocols".
            Status = reply.ToString().Split('\r')[0];
        }

        /// <summary>
        /// Builds one final frame: 0x80 sets FIN. Lengths under 126 fit in seven bits; otherwise
        /// 126 is followed by a 16-bit big-endian length, which caps payloads at 65535 bytes.
        /// </summary>
        internal void Send(int opcode, byte[] payload, bool masked = true) {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)((masked ? 0x80 : 0) | payload.Length));
            else { frame.WriteByte((byte)((masked ? 0x80 : 0) | 126)); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            // The mask key is 1,2,3,4, so byte i is XORed with i%4+1; index 5 uses 2. When
            // unmasked, XOR with 0 leaves the bytes unchanged, giving the unmasked client frame a
            // browser never sends.
            if (masked) frame.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            for (int index = 0; index < payload.Length; index++) frame.WriteByte((byte)(payload[index] ^ (masked ? index % 4 + 1 : 0)));
            Stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        internal void Send(string text) { Send(1, Encoding.UTF8.GetBytes(text)); }

        /// <summary>
        /// Reads one frame and returns its payload, checking its opcode.
        /// </summary>
        internal byte[] Read(int opcode) {
            // The second byte is used directly as the length, which holds only for unmasked
            // frames. The value 126 is followed by a 16-bit length, so bytes 126, 0x01, 0x00 give
            // 256. The value 127 is followed by 8 length bytes packed into an int.
            int first = Stream.ReadByte(), length = Stream.ReadByte();
            if (length == 126) length = Stream.ReadByte() << 8 | Stream.ReadByte();
            else if (length == 127) { length = 0; for (int index = 0; index < 8; index++) length = length << 8 | Stream.ReadByte(); }
            byte[] payload = new byte[length];
            // Read can return fewer bytes than asked for, so this loops until the payload is full.
            for (int offset = 0; offset < length; ) offset += Stream.Read(payload, offset, length - offset);
            // The check comes after the payload is read, and it also requires FIN: 0x81 for text
            // and 0x88 for close.
            Assert.Equal(0x80 | opcode, first);
            return payload;
        }

        internal string Text() { return Encoding.UTF8.GetString(Read(1)); }

        /// <summary>
        /// The close code that the host sent.
        /// </summary>
        internal int Closed() { byte[] payload = Read(8); return payload[0] << 8 | payload[1]; }

        public void Dispose() { tcp.Close(); }
    }
}
