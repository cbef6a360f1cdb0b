/*
 * Runs a host and a viewer in one process and joins them over a loopback TCP connection, then
 * shows the whole session from start to end. The viewer first sends a relay "hello" frame, which
 * the host reads and prints. Both sides then run the peer handshake, and the viewer pins the
 * host's static public key. The viewer proves its password, and the host checks that proof against
 * its own password and salt. Once the proof is accepted, the host echoes each message back until
 * the viewer closes the connection. The process exits with 0 on success, 1 when the password is
 * refused, or 2 on bad usage.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VtRemote.Common;

namespace VtRemote.Example
{
    /// <summary>
    /// 호스트와 뷰어를 한 프로세스에서 127.0.0.1 루프백으로 잇는 예제.
    /// 사용법: HOSTPASSWORD VIEWERPASSWORD MESSAGE...
    /// </summary>
    static class Program
    {
        static async Task<int> Main(string[] args)
        {
            // Only the two passwords are required. With no messages, the viewer sends only its
            // proof and then closes the connection, which ends the host's echo loop normally.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- HOSTPASSWORD VIEWERPASSWORD MESSAGE...");
                return 2;
            }
            var ct = CancellationToken.None;
            // Port 0 asks the OS for any free port, and the next line reads back the port it
            // picked so the viewer knows where to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The viewer gets only the public part of this key as its pin, so its handshake
            // succeeds only against this host.
            using (var staticKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            {
                // The host task is started but not awaited, so the viewer can connect. Awaiting
                // the host here would block forever inside AcceptTcpClientAsync.
                var host = RunHostAsync(listener, staticKey, args[0], ct);
                var viewer = RunViewerAsync(port, PeerChannel.ExportPub(staticKey), args[1], args.Skip(2).ToArray(), ct);
                // A refused viewer is left behind: the host has closed the connection on it.
                if (!await host) return 1;
                await viewer;
                return 0;
            }
        }

        static async Task<bool> RunHostAsync(TcpListener listener, ECDiffieHellman staticKey, string password, CancellationToken ct)
        {
            using (var client = await listener.AcceptTcpClientAsync(ct))
            {
                // The listener stops after the first connection, so this host serves exactly one
                // viewer.
                listener.Stop();
                var s = client.GetStream();
                var m = await RelayFrames.ReadAsync(s, ct);
                Console.WriteLine($"host: relay frame T={Show(m.T)} Ver={m.Ver} Id={Show(m.Id)} Token={Show(m.Token)} Key={Show(m.Key)} " +
                                  $"Session={Show(m.Session)} Name={Show(m.Name)} Error={Show(m.Error)} Flag={Show(m.Flag)}");
                // This fresh 16-byte salt goes out in the handshake, and the viewer reads it back
                // as PasswordSalt. Both sides must derive PasswordKey from the same salt, or the
                // proof cannot match.
                var salt = CryptoUtil.RandomBytes(16);
                using (var ch = await PeerChannel.HandshakeAsHostAsync(s, "host-pc", salt, ct, staticKey))
                {
                    Console.WriteLine("host: viewer is " + ch.RemoteName);
                    var proof = await ch.ReceiveAsync(ct);
                    // The first record after the handshake is taken as the proof, whatever its
                    // type byte is.
                    bool ok = ch.CheckProof(proof.body, PeerChannel.PasswordKey(password, salt));
                    Console.WriteLine("host: password " + (ok ? "accepted" : "refused"));
                    if (!ok) return false;
                    // Each record is sent straight back with the same type and body. When the
                    // viewer closes the connection, the next read throws EndOfStreamException, and
                    // that counts as a clean finish.
                    while (true)
                    {
                        (MsgType type, byte[] body) msg;
                        try { msg = await ch.ReceiveAsync(ct); }
                        catch (EndOfStreamException) { return true; }
                        Console.WriteLine($"host: received type {(byte)msg.type}: {Encoding.UTF8.GetString(msg.body)}");
                        await ch.SendAsync(msg.type, msg.body, ct);
                    }
                }
            }
        }

        static async Task RunViewerAsync(int port, byte[] hostPub, string password, string[] messages, CancellationToken ct)
        {
            using (var client = await NetUtil.ConnectAsync("127.0.0.1", port, ct))
            {
                var s = client.GetStream();
                await RelayFrames.WriteAsync(s, new RelayMsg { T = "hello", Id = "123456", Name = "viewer-pc", Token = null, Key = "" }, ct);
                using (var ch = await PeerChannel.HandshakeAsViewerAsync(s, "viewer-pc", ct, hostPub))
                {
                    Console.WriteLine("viewer: host is " + ch.RemoteName);
                    // The proof goes out as type 0, and the messages are numbered from 1, so the
                    // echoed types show which message came back.
                    await ch.SendAsync((MsgType)0, ch.MakeProof(PeerChannel.PasswordKey(password, ch.PasswordSalt)), ct);
                    for (int i = 0; i < messages.Length; i++)
                    {
                        await ch.SendAsync((MsgType)(i + 1), Encoding.UTF8.GetBytes(messages[i]), ct);
                        // Each echo is awaited before the next message is sent, so every reply
                        // lines up with its own message.
                        var back = await ch.ReceiveAsync(ct);
                        Console.WriteLine($"viewer: echoed type {(byte)back.type}: {Encoding.UTF8.GetString(back.body)}");
                    }
                }
            }
        }

        /// <summary>
        /// A null value prints as null, and any other value, even an empty one, prints in quotes,
        /// so the two cases can be told apart.
        /// </summary>
        static string Show(string v) { return v == null ? "null" : "\"" + v + "\""; }
    }
}
