/*
 * Drives an in-process Host over real WebSocket connections on its own port. Each test starts the
 * host on a background thread over a temporary folder, connects Clients to the awake or update
 * path with the host's token, and checks the exact replies, handshake statuses and close codes.
 * The update tests build begin and chunk messages with the helpers below and then inspect the
 * folder on disk, so they run UpdateSession and UpdateTransaction end to end through the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using ZNote.NativeHost;

namespace ZNote.Tests {
    public class HostTests {
        /// <summary>
        /// Run blocks while it serves, so it gets its own thread; making that thread a background
        /// one means a host left running never holds the test process open.
        /// </summary>
        private static Host Serve(string root, bool automaticUpdates) {
            Host host = new Host(Path.Combine(root, "Z Note.html"), automaticUpdates);
            new Thread(host.Run) { IsBackground = true }.Start();
            return host;
        }

        // Keep Awake requests through the kernel32 stand-in, and the commands' replies.
        [Fact]
        public void KeepAwakeAnswersItsCommands() {
            using (Host host = Serve(Support.Folder("Z Note.html"), false))
            using (Client client = new Client(host.Port, "/awake/" + host.Token)) {
                Assert.Equal("HTTP/1.1 101 Switching Protocols", client.Status);
                Assert.Equal("{\"type\":\"state\",\"protocol\":1,\"active\":false}", client.Text());
                client.Send("start");
                Assert.Equal("{\"type\":\"state\",\"protocol\":1,\"active\":true}", client.Text());
                client.Send("status");
                Assert.Contains("\"active\":true", client.Text());
                // Opcode 9 is a ping, and the host must answer with a pong, opcode 10, that
                // carries the same payload byte.
                client.Send(9, new byte[] { 7 });
                Assert.Equal(new byte[] { 7 }, client.Read(10));
                client.Send("stop");
                Assert.Contains("\"active\":false", client.Text());
                // A close frame whose payload is 3, 232 carries code 3 × 256 + 232 = 1000, and the
                // host answers with the same code.
                client.Send(8, new byte[] { 3, 232 });
                Assert.Equal(1000, client.Closed());
            }
        }

        [Fact]
        public void HandshakesAreChecked() {
            using (Host host = Serve(Support.Folder("Z Note.html"), false)) {
                // A complete valid handshake with a key of sixteen zero bytes; each case below
                // changes one thing in it and expects its own status.
                string valid = "Upgrade: websocket\r\nConnection: keep-alive, Upgrade\r\nSec-WebSocket-Key: " + Convert.ToBase64String(new byte[16]) + "\r\nSec-WebSocket-Version: 13\r\n";
                string local = "Host: 127.0.0.1:" + host.Port + "\r\n";
                Assert.Equal("HTTP/1.1 101 Switching Protocols", new Client(host.Port, "/awake/" + host.Token, local + "Origin: null\r\n" + valid).Status);
                // The token is compared exactly, so its upper-case form is refused.
                Assert.Equal("HTTP/1.1 403 Forbidden", new Client(host.Port, "/awake/" + host.Token.ToUpperInvariant()).Status);
                Assert.Equal("HTTP/1.1 403 Forbidden", new Client(host.Port, "/awake/" + host.Token, local + "Origin: https://example.com\r\n" + valid).Status);
                Assert.Equal("HTTP/1.1 403 Forbidden", new Client(host.Port, "/awake/" + host.Token, "Host: localhost:" + host.Port + "\r\nOrigin: null\r\n" + valid).Status);
                // Replacing 13 changes only the Sec-WebSocket-Version value, since neither the key
                // nor the other headers contain that text.
                Assert.Equal("HTTP/1.1 400 Bad Request", new Client(host.Port, "/awake/" + host.Token, local + "Origin: null\r\n" + valid.Replace("13", "8")).Status);
                // Two Origin headers that differ only in case count as a duplicate and make the
                // request malformed.
                Assert.Equal("HTTP/1.1 400 Bad Request", new Client(host.Port, "/awake/" + host.Token, local + "origin: null\r\nOrigin: null\r\n" + valid).Status);
                // A single 9000-character header line is over the host's header limit.
                Assert.Equal("HTTP/1.1 431 Request Header Fields Too Large", new Client(host.Port, "/awake/" + host.Token, "X: " + new string('a', 9000) + "\r\n").Status);
            }
        }

        [Fact]
        public void BrokenFramesGetTheirCloseCodes() {
            using (Host host = Serve(Support.Folder("Z Note.html"), false)) {
                // Each action breaks the protocol one way: an unknown command, invalid UTF-8, an
                // unmasked client frame, a binary frame, a 2000-byte text frame, and a close code
                // of 3 × 256 + 237 = 1005, which a peer may not send.
                Action<Client> text = client => client.Send("sleep"), utf8 = client => client.Send(1, new byte[] { 0xff }), unmasked = client => client.Send(1, Encoding.UTF8.GetBytes("start"), false), binary = client => client.Send(2, new byte[1]), large = client => client.Send(1, new byte[2000]), badClose = client => client.Send(8, new byte[] { 3, 237 });
                foreach (KeyValuePair<Action<Client>, int> item in new Dictionary<Action<Client>, int> { { text, 1008 }, { utf8, 1007 }, { unmasked, 1002 }, { binary, 1002 }, { large, 1009 }, { badClose, 1002 } })
                using (Client client = new Client(host.Port, "/awake/" + host.Token)) {
                    // Consumes the initial state message, so Closed reads the host's close frame
                    // and not that message.
                    client.Text();
                    item.Key(client);
                    Assert.Equal(item.Value, client.Closed());
                }
            }
        }

        [Fact]
        public void NinthClientIsClosed() {
            using (Host host = Serve(Support.Folder("Z Note.html"), false)) {
                List<Client> clients = new List<Client>();
                // Eight clients are served at once, and each reads its state message so it is
                // surely connected before the next one tries.
                for (int index = 0; index < 8; index++) { clients.Add(new Client(host.Port, "/awake/" + host.Token)); clients[index].Text(); }
                // The ninth is turned away, so the Client constructor fails with an IOException.
                Assert.Throws<IOException>(() => new Client(host.Port, "/awake/" + host.Token));
                clients[0].Dispose();
                // The pause gives the host time to notice the closed connection and free its slot
                // before a new client tries.
                Thread.Sleep(1500);
                using (Client client = new Client(host.Port, "/awake/" + host.Token)) Assert.Contains("state", client.Text());
            }
        }

        /// <summary>
        /// files alternates a path and its content; the size is the content's UTF-8 byte count and
        /// the hash is Support.Hash of it, so a matching chunk stream passes the session's checks.
        /// </summary>
        private static string Begin(string version, params string[] files) {
            StringBuilder list = new StringBuilder();
            for (int index = 0; index < files.Length; index += 2)
                list.Append((index == 0 ? "" : ",") + "{\"path\":\"" + files[index] + "\",\"size\":" + Encoding.UTF8.GetByteCount(files[index + 1]) + ",\"hash\":\"" + Support.Hash(files[index + 1]) + "\"}");
            return "{\"type\":\"begin\",\"version\":\"" + version + "\",\"files\":[" + list + "]}";
        }

        /// <summary>
        /// offset is sent as given, so a caller can build out-of-order chunks; data goes as Base64
        /// of its UTF-8 bytes.
        /// </summary>
        private static string Chunk(string path, long offset, string data) {
            return "{\"type\":\"chunk\",\"path\":\"" + path + "\",\"offset\":" + offset + ",\"data\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(data)) + "\"}";
        }

        // The page hands the host a newer version, in several chunks, and it is installed.
        [Fact]
        public void InstallsAnUpdate() {
            string root = Support.Folder("Z Note.html", "VERSION.txt", "app/js/old.js");
            string script = new string('x', 100000);
            using (Host host = Serve(root, true))
            using (Client client = new Client(host.Port, "/update/" + host.Token)) {
                Assert.Equal("{\"type\":\"ready\",\"protocol\":1,\"automatic\":true,\"version\":\"1.0.0\"}", client.Text());
                client.Send(Begin("1.0.1", "VERSION.txt", "1.0.1\n", "app/js/main.js", script));
                // Nothing has been received yet; the total is the 6 bytes of VERSION.txt plus the
                // 100000-byte script, 100006.
                Assert.Equal("{\"type\":\"progress\",\"received\":0,\"total\":100006}", client.Text());
                client.Send(Chunk("VERSION.txt", 0, "1.0.1\n"));
                client.Text();
                // The script goes in 30000-byte chunks at offsets 0, 30000, 60000 and 90000, the
                // last one 10000 bytes; received also counts the 6 VERSION.txt bytes, so it reads
                // 30006, 60006, 90006 and 100006.
                for (int offset = 0; offset < script.Length; offset += 30000) {
                    client.Send(Chunk("app/js/main.js", offset, script.Substring(offset, Math.Min(30000, script.Length - offset))));
                    Assert.Contains("\"received\":" + (6 + Math.Min(offset + 30000, script.Length)) + ",", client.Text());
                }
                client.Send("{\"type\":\"commit\"}");
                Assert.Equal("{\"type\":\"installed\",\"version\":\"1.0.1\"}", client.Text());
            }
            Assert.Equal("1.0.1\n", File.ReadAllText(Path.Combine(root, "VERSION.txt")));
            Assert.Equal(script, File.ReadAllText(Path.Combine(root, "app", "js", "main.js")));
            // Only top-level files are listed, so this shows that no temporary copy was left
            // beside the replaced VERSION.txt.
            string[] names = Array.ConvertAll(Directory.GetFiles(root), Path.GetFileName);
            Array.Sort(names, StringComparer.Ordinal);
            Assert.Equal(new[] { "VERSION.txt", "Z Note.html" }, names);
            Assert.False(File.Exists(Path.Combine(UpdateFiles.StateRoot(root), "transaction.json")));
        }

        [Fact]
        public void RefusedUpdatesLeaveTheFolderAlone() {
            string root = Support.Folder("Z Note.html", "VERSION.txt");
            string valid = Begin("1.0.1", "VERSION.txt", "1.0.1\n");
            // Each entry is sent in order and its last reply must be an error: an equal version, a
            // path outside the allowed set, a duplicate path, a negative size, an upper-case hash,
            // a chunk at offset 1, a 7-byte chunk for a 6-byte file, content that fails its hash,
            // a commit before any chunk, truncated JSON and an unknown type.
            string[][] refusals = {
                new[] { Begin("1.0.0", "VERSION.txt", "1.0.1\n") },
                new[] { Begin("1.0.1", "../VERSION.txt", "1.0.1\n") },
                new[] { Begin("1.0.1", "VERSION.txt", "1.0.1\n", "VERSION.txt", "1.0.1\n") },
                new[] { valid.Replace(":6,", ":-6,") },
                new[] { valid.Replace(Support.Hash("1.0.1\n"), Support.Hash("1.0.1\n").ToUpperInvariant()) },
                new[] { valid, Chunk("VERSION.txt", 1, "1.0.1\n") },
                new[] { valid, Chunk("VERSION.txt", 0, "1.0.1\n\n") },
                new[] { valid.Replace(Support.Hash("1.0.1\n"), Support.Hash("1.0.2\n")), Chunk("VERSION.txt", 0, "1.0.1\n") },
                new[] { valid, "{\"type\":\"commit\"}" },
                new[] { "{\"type\":\"begin\"" },
                new[] { "{\"type\":\"install\"}" }
            };
            using (Host host = Serve(root, true))
            using (Client client = new Client(host.Port, "/update/" + host.Token)) {
                client.Text();
                foreach (string[] messages in refusals) {
                    string reply = null;
                    foreach (string message in messages) { client.Send(message); reply = client.Text(); }
                    Assert.StartsWith("{\"type\":\"error\"", reply);
                    // The refusal dropped the update, so a chunk for it is refused as well.
                    client.Send(Chunk("VERSION.txt", 0, "1.0.1\n"));
                    Assert.StartsWith("{\"type\":\"error\"", client.Text());
                }
            }
            // A host with automatic updates off says so in its ready message and refuses even a
            // valid begin.
            using (Host host = Serve(root, false))
            using (Client client = new Client(host.Port, "/update/" + host.Token)) {
                Assert.Contains("\"automatic\":false", client.Text());
                client.Send(valid);
                Assert.Equal("{\"type\":\"error\",\"message\":\"Automatic updates are off.\"}", client.Text());
            }
            // None of the refusals changed the installed version, and every dropped update removed
            // its staging folder.
            Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(root, "VERSION.txt")));
            Assert.False(Directory.Exists(Path.Combine(UpdateFiles.StateRoot(root), "staging")));
            // A ready message of 64 KiB or more takes the 8-byte length, and the next frame still
            // parses.
            string installed = new string('\u00e9', 40000);
            // 40000 copies of é take 80000 UTF-8 bytes, so the ready reply is longer than 65535
            // bytes.
            Support.Write(Path.Combine(root, "VERSION.txt"), installed);
            using (Host host = Serve(root, true))
            using (Client client = new Client(host.Port, "/update/" + host.Token)) {
                Assert.Contains("\"version\":\"" + installed + "\"", client.Text());
                client.Send(valid);
                // Begin reads the installed version again, and this text is rejected as a version,
                // so the update is refused with that message.
                Assert.Equal("{\"type\":\"error\",\"message\":\"Invalid application version.\"}", client.Text());
            }
        }
    }
}
