/*
 * Runs a loopback WebSocket server whose request path must carry a random token. Run accepts
 * connections on one thread and gives each one its own background thread in Serve. Serve performs
 * the HTTP upgrade in Handshake, then either relays update messages through ServeUpdate or answers
 * start, stop and status text commands that drive a per-connection AwakeSession. ReadFrame and
 * SendFrame do the minimal framing that both modes share. The client set, guarded by gate, is what
 * Run checks to exit once no client has been connected for the idle limit, and Dispose closes
 * every client still in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZNote.NativeHost {
    /// <summary>
    /// Carries the WebSocket close code that Serve sends back before it drops the connection.
    /// </summary>
    internal sealed class ProtocolException : Exception {
        internal readonly ushort Code;
        internal ProtocolException(ushort code) { Code = code; }
    }

    internal sealed class Host : IDisposable {
        /// <summary>
        /// MaximumHeaders limits the handshake request in bytes. MaximumFrame is ReadFrame's
        /// default payload limit for keep-awake connections; update connections pass a larger one.
        /// </summary>
        private const int MaximumHeaders = 8192, MaximumFrame = 1024;
        private const int MaximumClients = 8;
        private const int IoTimeoutMilliseconds = 5000;
        /// <summary>
        /// A ping goes out 20 s after the previous one. If its pong has not come back 30 s after
        /// sending, Serve ends the connection. Run also uses the 30 s value as the idle time before
        /// it exits.
        /// </summary>
        private const long PingIntervalMilliseconds = 20000;
        private const long PongTimeoutMilliseconds = 30000;
        private readonly TcpListener listener;
        internal readonly int Port;
        internal string Token { get { return token; } }
        private readonly string token;
        private readonly object gate = new object();
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Clock reading at which the client set last became empty. It starts at 0, so if no
        /// connection ever arrives, Run exits 30 s after construction.
        /// </summary>
        private long idleSince;
        private bool disposed;
        private readonly string page;
        private readonly bool automaticUpdates;

        internal Host(string appPage, bool enableAutomaticUpdates) {
            page = appPage; automaticUpdates = enableAutomaticUpdates;
            byte[] nonce = new byte[32];
            // 32 random bytes become a 64-character lowercase hex token, which clients must put in
            // the request path.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            token = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
            // Port 0 lets the system pick a free loopback port, which is read back into Port after
            // Start; the backlog equals MaximumClients.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.ExclusiveAddressUse = true;
            listener.Start(MaximumClients);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Polls every 100 ms instead of blocking in Accept, so the idle check and the disposed
        /// flag are seen. It returns when disposed, or when no client has been connected for
        /// PongTimeoutMilliseconds.
        /// </summary>
        internal void Run() {
            while (!disposed) {
                lock (gate) {
                    if (clients.Count == 0
                        && clock.ElapsedMilliseconds - idleSince >= PongTimeoutMilliseconds) break;
                }
                if (!listener.Pending()) { Thread.Sleep(100); continue; }
                TcpClient client = listener.AcceptTcpClient();
                lock (gate) {
                    // A connection beyond MaximumClients concurrent ones is closed at once,
                    // without a handshake.
                    if (clients.Count >= MaximumClients) {
                        client.Close();
                        continue;
                    }
                    clients.Add(client);
                }
                // Background threads mean that open connections do not keep the process alive
                // after Run returns.
                new Thread(() => Serve(client)) { IsBackground = true, Name = "Z Note Keep Awake" }.Start();
            }
        }

        /// <summary>
        /// Owns the client for its whole life. However the connection ends, the finally block
        /// releases the awake request, closes the socket and removes the client from the set. The
        /// AwakeSession is created on this thread, which satisfies its thread check.
        /// </summary>
        private void Serve(TcpClient client) {
            using (AwakeSession awake = new AwakeSession()) {
                try {
                    client.NoDelay = true;
                    client.SendTimeout = IoTimeoutMilliseconds;
                    NetworkStream stream = client.GetStream();
                    bool update;
                    // Handshake returns false after sending an HTTP error reply, and the finally
                    // block still closes the connection.
                    if (!Handshake(stream, out update)) return;
                    if (update) {
                        ServeUpdate(client, stream);
                        return;
                    }
                    // Reports the initial state, so the page knows it is connected before it sends
                    // any command.
                    SendState(stream, awake, null);
                    // nextPing starts at the current time, so the first ping goes out 20 s after
                    // connecting.
                    long nextPing = clock.ElapsedMilliseconds, pongDeadline = 0;
                    byte[] pending = null;
                    while (!disposed) {
                        // Waits up to 0.5 s for data, so the ping and pong checks below still run
                        // while the client is quiet.
                        if (client.Client.Poll(500000, SelectMode.SelectRead)) {
                            Frame frame = ReadFrame(stream);
                            if (frame.Opcode == 8) {
                                ValidateClose(frame.Payload);
                                SendFrame(stream, 8, frame.Payload);
                                break;
                            } else if (frame.Opcode == 9) {
                                SendFrame(stream, 10, frame.Payload);
                            } else if (frame.Opcode == 10) {
                                // Only a pong whose payload matches the outstanding ping clears
                                // it; any other pong is ignored.
                                if (SameBytes(pending, frame.Payload)) pending = null;
                            } else {
                                string text;
                                // The strict decoder throws on invalid UTF-8, which becomes close
                                // code 1007.
                                try { text = new UTF8Encoding(false, true).GetString(frame.Payload); }
                                catch (DecoderFallbackException) { throw new ProtocolException(1007); }
                                // A failed Start or Stop still sends state, with the error text
                                // and the unchanged Active value. Any text other than these three
                                // commands ends the connection with close code 1008.
                                if (text == "start") SendState(stream, awake, awake.Start() ? null : "Windows could not enable Keep Awake.");
                                else if (text == "stop") SendState(stream, awake, awake.Stop() ? null : "Windows could not stop Keep Awake. Close Z Note to release it.");
                                else if (text == "status") SendState(stream, awake, null);
                                else throw new ProtocolException(1008);
                            }
                        }
                        long now = clock.ElapsedMilliseconds;
                        // A ping still unanswered at its deadline ends the connection without a
                        // close frame.
                        if (pending != null && now >= pongDeadline) break;
                        if (pending == null && now - nextPing >= PingIntervalMilliseconds) {
                            // The ping payload is the 8 bytes of the current clock value, so the
                            // matching pong can be recognised. Example: a ping at 40000 ms sets
                            // pongDeadline to 70000, and if no matching pong has arrived by then
                            // the loop breaks.
                            pending = BitConverter.GetBytes(now);
                            SendFrame(stream, 9, pending);
                            nextPing = now;
                            pongDeadline = now + PongTimeoutMilliseconds;
                        }
                    }
                } catch (ProtocolException error) {
                    // Sends a close frame with the code as two big-endian bytes; for example 1009
                    // becomes 3 and 241. A failure while writing it is ignored, because the
                    // connection is being dropped anyway.
                    try { SendFrame(client.GetStream(), 8, new byte[]{(byte)(error.Code >> 8), (byte)(error.Code & 255)}); }
                    catch (Exception) {}
                } catch (IOException) {
                } catch (SocketException) {
                } catch (ObjectDisposedException) {
                } finally {
                    // Stop runs again inside Dispose but returns early once the session is
                    // inactive. When the last client leaves, idleSince restarts Run's idle timer.
                    // Read timeouts, resets and sockets closed by Dispose reach this point with no
                    // reply sent.
                    awake.Stop(); client.Close();
                    lock (gate) {
                        clients.Remove(client);
                        if (clients.Count == 0) idleSince = clock.ElapsedMilliseconds;
                    }
                }
            }
        }

        /// <summary>
        /// Serves a connection that requested the update path. Each outgoing message is serialised
        /// to JSON (64 KiB limit) and sent as a text frame. Incoming text frames of up to 48 KiB go
        /// to update.Handle. The connection is dropped after 180 s with no incoming frame, and no
        /// pings are sent on this path.
        /// </summary>
        private void ServeUpdate(TcpClient client, NetworkStream stream) {
            using (UpdateSession update = new UpdateSession(page, automaticUpdates, delegate (Dictionary<string, object> message) {
                SendFrame(stream, 1, Encoding.UTF8.GetBytes(UpdateFiles.Json(64 * 1024).Serialize(message)));
            }, null)) {
                update.Ready();
                Stopwatch idle = Stopwatch.StartNew();
                while (!disposed) {
                    if (!client.Client.Poll(500000, SelectMode.SelectRead)) {
                        if (idle.ElapsedMilliseconds > 180000) break;
                        continue;
                    }
                    Frame frame = ReadFrame(stream, 48 * 1024);
                    // Every frame restarts the idle timer, pongs included.
                    idle.Restart();
                    if (frame.Opcode == 8) {
                        ValidateClose(frame.Payload);
                        SendFrame(stream, 8, frame.Payload);
                        break;
                    } else if (frame.Opcode == 9) {
                        SendFrame(stream, 10, frame.Payload);
                    } else if (frame.Opcode != 10) {
                        string text;
                        try { text = new UTF8Encoding(false, true).GetString(frame.Payload); }
                        catch (DecoderFallbackException) { throw new ProtocolException(1007); }
                        update.Handle(text);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the request one byte at a time under a single 5 s deadline, so reading stops right
        /// after the blank line and never consumes frame bytes. The out value reports which of the
        /// two token paths was requested.
        /// </summary>
        private bool Handshake(NetworkStream stream, out bool update) {
            update = false;
            MemoryStream request = new MemoryStream();
            Stopwatch deadline = Stopwatch.StartNew();
            int ends = 0;
            byte[] ending = Encoding.ASCII.GetBytes("\r\n\r\n");
            while (request.Length < MaximumHeaders) {
                int remaining = IoTimeoutMilliseconds - (int)deadline.ElapsedMilliseconds;
                if (remaining <= 0) throw new IOException("Handshake timed out.");
                stream.ReadTimeout = remaining;
                int value = stream.ReadByte();
                if (value < 0) throw new EndOfStreamException();
                // Accepts only printable ASCII plus tab, LF and CR.
                if ((value > 126) || (value < 32 && value != 9 && value != 10 && value != 13)) return Reject(stream, "400 Bad Request");
                request.WriteByte((byte)value);
                // ends counts how much of CR LF CR LF has matched so far. A CR that breaks a
                // partial match restarts the count at 1, because it can begin a new ending.
                // Example: CR LF CR CR LF CR LF counts 1, 2, 3, 1, 2, 3, 4.
                ends = value == ending[ends] ? ends + 1 : value == 13 ? 1 : 0;
                if (ends == 4) break;
            }
            // Reaching MaximumHeaders bytes without finding the blank line rejects the request.
            if (ends != 4) return Reject(stream, "431 Request Header Fields Too Large");
            string[] lines = Encoding.ASCII.GetString(request.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length != 3 || first[0] != "GET" || first[2] != "HTTP/1.1") return Reject(stream, "400 Bad Request");
            // Both token paths are compared with SameText, whose running time does not depend on
            // where the strings first differ.
            update = SameText(first[1], "/update/" + token);
            if (!update && !SameText(first[1], "/awake/" + token)) return Reject(stream, "403 Forbidden");
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The closing CR LF CR LF leaves two empty strings at the end of lines, so the loop
            // stops before them. Example: a request line, one header and the ending split into
            // four entries, and only index 1 is parsed.
            for (int index = 1; index < lines.Length - 2; index++) {
                int colon = lines[index].IndexOf(':');
                if (colon <= 0) return Reject(stream, "400 Bad Request");
                string name = lines[index].Substring(0, colon);
                // Rejects names with surrounding spaces, and repeated names compared without
                // regard to case.
                if (name.Trim() != name || headers.ContainsKey(name)) return Reject(stream, "400 Bad Request");
                headers.Add(name, lines[index].Substring(colon + 1).Trim());
            }
            // Host must name exactly this loopback port, and Origin must be the literal text null.
            // A missing header reads as empty, so it fails these checks.
            if (Header(headers, "Host") != "127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) || Header(headers, "Origin") != "null") return Reject(stream, "403 Forbidden");
            if (!String.Equals(Header(headers, "Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase) || !HasToken(Header(headers, "Connection"), "Upgrade") || Header(headers, "Sec-WebSocket-Version") != "13") return Reject(stream, "400 Bad Request");
            string key = Header(headers, "Sec-WebSocket-Key"), accept;
            // The key must decode to exactly 16 bytes.
            try { if (Convert.FromBase64String(key).Length != 16) { return Reject(stream, "400 Bad Request"); } }
            catch (FormatException) { return Reject(stream, "400 Bad Request"); }
            // The accept value is the Base64 SHA-1 of the key joined with the WebSocket
            // handshake's fixed GUID.
            using (SHA1 sha1 = SHA1.Create()) accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }

        /// <summary>
        /// A missing header reads as the empty string, which never equals the values required
        /// above.
        /// </summary>
        private static string Header(Dictionary<string, string> headers, string name) { string value; return headers.TryGetValue(name, out value) ? value : ""; }
        /// <summary>
        /// Looks for one comma-separated item, ignoring case and spaces. For example, "keep-alive,
        /// Upgrade" contains Upgrade.
        /// </summary>
        private static bool HasToken(string value, string token) {
            foreach (string part in value.Split(',')) if (String.Equals(part.Trim(), token, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Different lengths return false at once. Otherwise every character is compared even after
        /// a difference is found, so the time depends only on the length.
        /// </summary>
        private static bool SameText(string left, string right) {
            if (left.Length != right.Length) return false;
            int difference = 0;
            for (int index = 0; index < left.Length; index++) difference |= left[index] ^ right[index];
            return difference == 0;
        }
        /// <summary>
        /// A null left side, meaning no ping is outstanding, never matches.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right) {
            if ((left == null) || (left.Length != right.Length)) return false;
            int difference = 0;
            for (int index = 0; index < left.Length; index++) difference |= left[index] ^ right[index];
            return difference == 0;
        }
        /// <summary>
        /// Writes an HTTP reply with no body and returns false, so callers can return its result
        /// directly.
        /// </summary>
        private static bool Reject(NetworkStream stream, string status) {
            var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
            return false;
        }

        /// <summary>
        /// Loops until count bytes have arrived, shrinking the read timeout to what is left of the
        /// shared deadline. A zero-byte read means the peer closed.
        /// </summary>
        private static byte[] ReadExact(NetworkStream stream, int count, Stopwatch deadline) {
            byte[] bytes = new byte[count];
            int offset = 0;
            while (offset < count) {
                int remaining = IoTimeoutMilliseconds - (int)deadline.ElapsedMilliseconds;
                if (remaining <= 0) throw new IOException("Frame timed out.");
                stream.ReadTimeout = remaining;
                int read = stream.Read(bytes, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return bytes;
        }

        /// <summary>
        /// All reads of one frame share one 5 s deadline, which starts only after the caller's poll
        /// has seen data.
        /// </summary>
        private static Frame ReadFrame(NetworkStream stream, int maximum = MaximumFrame) {
            Stopwatch deadline = Stopwatch.StartNew();
            byte[] header = ReadExact(stream, 2, deadline);
            int opcode = header[0] & 15;
            // Requires FIN set, no reserved bits and the mask bit, and accepts only text, close,
            // ping and pong opcodes. Fragmented, binary and unmasked frames end the connection
            // with close code 1002.
            if ((header[0] & 0x80) == 0 || (header[0] & 0x70) != 0 || (header[1] & 0x80) == 0 || (opcode != 1 && opcode != 8 && opcode != 9 && opcode != 10)) throw new ProtocolException(1002);
            int length = header[1] & 0x7f;
            // Control frames may carry at most 125 payload bytes. The 8-byte length form is always
            // refused as too big.
            if (opcode >= 8 && length > 125) throw new ProtocolException(1002);
            if (length == 127) throw new ProtocolException(1009);
            // The 2-byte length form must carry at least 126, so each length has only its shortest
            // encoding. For example, bytes 0 and 200 give 200, which is then checked against
            // maximum.
            if (length == 126) {
                byte[] size = ReadExact(stream, 2, deadline);
                length = (size[0] << 8) | size[1];
                if (length < 126) throw new ProtocolException(1002);
            }
            if (length > maximum) throw new ProtocolException(1009);
            byte[] mask = ReadExact(stream, 4, deadline);
            byte[] payload = ReadExact(stream, length, deadline);
            // Unmasks in place, with the 4-byte key repeating every four payload bytes.
            for (int index = 0; index < payload.Length; index++) payload[index] ^= mask[index % 4];
            return new Frame { Opcode = opcode, Payload = payload };
        }

        /// <summary>
        /// An empty close payload is allowed, but a single byte is malformed. The range check
        /// rejects reserved and unassigned codes, and any reason text after the code must be valid
        /// UTF-8.
        /// </summary>
        private static void ValidateClose(byte[] payload) {
            if (payload.Length == 1) throw new ProtocolException(1002);
            if (payload.Length >= 2) {
                int code = (payload[0] << 8) | payload[1];
                if (code < 1000 || code >= 5000 || code == 1004 || code == 1005 || code == 1006 || code == 1015 || (code > 1014 && code < 3000)) throw new ProtocolException(1002);
                try { new UTF8Encoding(false, true).GetString(payload, 2, payload.Length - 2); }
                catch (DecoderFallbackException) { throw new ProtocolException(1007); }
            }
        }

        /// <summary>
        /// Sends unmasked frames as a single fragment each; payloads of 126 bytes or more use the
        /// 2-byte extended length, and those of 65536 bytes or more the 8-byte one.
        /// </summary>
        private static void SendFrame(NetworkStream stream, int opcode, byte[] payload) {
            byte[] header = payload.Length < 126
                ? new[] { (byte)(0x80 | opcode), (byte)payload.Length }
                : payload.Length < 65536
                ? new[] { (byte)(0x80 | opcode), (byte)126, (byte)(payload.Length >> 8), (byte)(payload.Length & 255) }
                : new[] { (byte)(0x80 | opcode), (byte)127, (byte)0, (byte)0, (byte)0, (byte)0, (byte)(payload.Length >> 24), (byte)(payload.Length >> 16 & 255), (byte)(payload.Length >> 8 & 255), (byte)(payload.Length & 255) };
            stream.Write(header, 0, header.Length); stream.Write(payload, 0, payload.Length);
        }

        private static void SendState(NetworkStream stream, AwakeSession awake, string error) {
            // Builds the JSON by hand, for example {"type":"state","protocol":1,"active":false},
            // and adds the error field only when error is not null.
            string body = "{\"type\":\"state\",\"protocol\":1,\"active\":" + (awake.Active ? "true" : "false") + (error == null ? "" : ",\"error\":\"" + error + "\"") + "}";
            SendFrame(stream, 1, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// Sets the flag that the loops check, stops accepting, and closes every open client so its
        /// thread's next read fails into Serve's handlers.
        /// </summary>
        public void Dispose() {
            disposed = true;
            listener.Stop();
            lock (gate) foreach (TcpClient client in clients) client.Close();
        }

        private sealed class Frame {
            internal int Opcode;
            internal byte[] Payload;
        }
    }
}
