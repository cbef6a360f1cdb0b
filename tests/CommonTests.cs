/*
 * Tests the shared networking and crypto helpers over real loopback sockets and checks each result
 * against the expected one. A test first builds a connected pair with PairAsync and, when it needs
 * an encrypted channel, runs both handshakes together with HandshakeAsync. It then sends data one
 * way and checks what arrives on the other side. Some tests write raw bytes beside the channel to
 * fake broken frames and records, using Frame to build a length-prefixed buffer. The remaining
 * tests call the byte, random, key-derivation and comparison helpers directly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VtRemote.Common;
using Xunit;

namespace VtRemote.Common.Tests
{
    public class CommonTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>A connected loopback pair: the accepted end (host) and the end from NetUtil.ConnectAsync (viewer).</summary>
        static async Task<(TcpClient host, TcpClient viewer)> PairAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The accept is started before the connect so it is already pending when the
                // viewer arrives. The finally block stops the listener once the pair exists, or
                // once connecting fails.
                var accept = listener.AcceptTcpClientAsync();
                var viewer = await NetUtil.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, None);
                return (await accept, viewer);
            }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// The host handshake is started without awaiting it, because each side waits on the
        /// other's data. Awaiting the host first would hang. The static key and the pin are
        /// optional, so most tests run without pinning.
        /// </summary>
        static async Task<(PeerChannel host, PeerChannel viewer)> HandshakeAsync((TcpClient host, TcpClient viewer) p, byte[] salt,
                                                                               ECDiffieHellman staticKey = null, byte[] pin = null)
        {
            var host = PeerChannel.HandshakeAsHostAsync(p.host.GetStream(), "host-pc", salt, None, staticKey);
            var viewer = await PeerChannel.HandshakeAsViewerAsync(p.viewer.GetStream(), "viewer-pc", None, pin);
            return (await host, viewer);
        }

        /// <summary>
        /// The length prefix is written apart from the body, so a test can declare a length that
        /// differs from the bytes it sends. For example, Frame(64 * 1024 + 1, Body.Empty) is 4
        /// bytes claiming 65537.
        /// </summary>
        static byte[] Frame(int len, byte[] body)
        {
            var f = new byte[4 + body.Length];
            NetUtil.WriteInt32LE(f, 0, len);
            Buffer.BlockCopy(body, 0, f, 4, body.Length);
            return f;
        }

        // ---------- handshake ----------

        [Fact]
        public async Task Handshake_WithPinnedStaticKey_SharesNamesSaltAndKeys()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            using (var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            {
                var salt = CryptoUtil.RandomBytes(16);
                // The pin is the public part of the same key the host uses, so the pinned
                // handshake must succeed.
                var (host, viewer) = await HandshakeAsync(p, salt, key, PeerChannel.ExportPub(key));
                Assert.Equal("viewer-pc", host.RemoteName);
                Assert.Equal("host-pc", viewer.RemoteName);
                Assert.Equal(salt, viewer.PasswordSalt);
                Assert.Equal(host.AuthKey, viewer.AuthKey);
            }
        }

        [Fact]
        public async Task Handshake_RejectsOtherPinAndForeignHello()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            using (var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            using (var other = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            {
                var host = PeerChannel.HandshakeAsHostAsync(p.host.GetStream(), "host-pc", new byte[16], None, key);
                // The viewer holds the pin of another key, so its handshake throws. The host's
                // handshake is still waiting for data, and it fails only when the next line closes
                // the viewer's socket.
                await Assert.ThrowsAsync<CryptographicException>(() =>
                    PeerChannel.HandshakeAsViewerAsync(p.viewer.GetStream(), "viewer-pc", None, PeerChannel.ExportPub(other)));
                p.viewer.Close();
                await Assert.ThrowsAsync<EndOfStreamException>(() => host);
            }

            p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                // A relay frame is written where a handshake message is expected, and the viewer
                // must refuse it as malformed data.
                await RelayFrames.WriteAsync(p.host.GetStream(), new RelayMsg { T = "hello" });
                await Assert.ThrowsAsync<InvalidDataException>(() => PeerChannel.HandshakeAsViewerAsync(p.viewer.GetStream(), "viewer-pc", None));
            }
        }

        // ---------- password proof ----------

        [Fact]
        public async Task Proof_WithRightPassword_IsAccepted()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                var salt = CryptoUtil.RandomBytes(16);
                var (host, viewer) = await HandshakeAsync(p, salt);
                // The proof is sent as type 0, the same way the example program sends it.
                await viewer.SendAsync((MsgType)0, viewer.MakeProof(PeerChannel.PasswordKey("pw", viewer.PasswordSalt)));
                var proof = await host.ReceiveAsync();
                Assert.True(host.CheckProof(proof.body, PeerChannel.PasswordKey("pw", salt)));
            }
        }

        [Fact]
        public async Task Proof_WrongPasswordOtherSessionOrLength_IsRefused()
        {
            var salt = CryptoUtil.RandomBytes(16);
            var pk = PeerChannel.PasswordKey("pw", salt);
            var p1 = await PairAsync();
            var p2 = await PairAsync();
            using (p1.host) using (p1.viewer) using (p2.host) using (p2.viewer)
            {
                var (host, viewer) = await HandshakeAsync(p1, salt);
                var (_, otherViewer) = await HandshakeAsync(p2, salt);
                // A proof made with the wrong password is refused.
                Assert.False(host.CheckProof(viewer.MakeProof(PeerChannel.PasswordKey("wrong", salt)), pk));
                // This proof was made with the right password key but on another session, so a
                // proof counts only on the channel that made it.
                Assert.False(host.CheckProof(otherViewer.MakeProof(pk), pk));
                // A proof of the wrong length is refused, and CheckProof returns false rather than
                // throwing.
                Assert.False(host.CheckProof(new byte[31], pk));
            }
        }

        // ---------- encrypted records ----------

        [Fact]
        public async Task Records_ArriveInOrderBothWays()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                var (host, viewer) = await HandshakeAsync(p, new byte[16]);
                await viewer.SendAsync((MsgType)1, new byte[] { 1, 2, 3 });
                // A record with an empty body must still keep its type and arrive as an empty
                // array.
                await viewer.SendAsync((MsgType)2, Body.Empty);
                var a = await host.ReceiveAsync();
                var b = await host.ReceiveAsync();
                Assert.Equal((MsgType)1, a.type);
                Assert.Equal(new byte[] { 1, 2, 3 }, a.body);
                Assert.Equal((MsgType)2, b.type);
                Assert.Empty(b.body);
                // The reverse direction uses a type byte above 127 as well.
                await host.SendAsync((MsgType)200, new byte[] { 7 });
                var c = await viewer.ReceiveAsync();
                Assert.Equal((MsgType)200, c.type);
                Assert.Equal(new byte[] { 7 }, c.body);
            }
        }

        [Fact]
        public async Task Records_AlteredOrTooShort_AreRejected()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                var (host, viewer) = await HandshakeAsync(p, new byte[16]);
                Stream hs = p.host.GetStream(), vs = p.viewer.GetStream();
                // The record is taken off the wire, one IV bit is flipped, and it is sent on again. Without
                // the tag check this would decrypt cleanly to another type byte.
                await viewer.SendAsync((MsgType)1, new byte[] { 9 });
                // Exactly one whole record is read: a 4-byte length prefix and a 64-byte record
                // for this one-byte body. Byte 4 is the first byte after the prefix.
                var rec = await NetUtil.ReadExactAsync(hs, 4 + 64, None);
                rec[4] ^= 1;
                await vs.WriteAsync(rec, 0, rec.Length);
                await Assert.ThrowsAsync<CryptographicException>(() => host.ReceiveAsync());

                // This 48-byte record of zeros fails with InvalidDataException, not
                // CryptographicException, so the length is checked as its own error apart from the
                // tag.
                await vs.WriteAsync(Frame(48, new byte[48]), 0, 52);
                await Assert.ThrowsAsync<InvalidDataException>(() => host.ReceiveAsync());
            }
        }

        // ---------- relay frames ----------

        [Fact]
        public async Task RelayFrames_RoundTripEveryField()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                // Every field is set here, including a non-ASCII name, and Ver is set to a nonzero
                // number.
                var full = new RelayMsg { T = "t", Ver = 7, Id = "id", Token = "tok", Key = "k", Session = "s", Name = "이름", Error = "e", Flag = "f" };
                // The sparse message mixes empty strings and nulls. With strict equivalence, each
                // null and each empty string must come back as it was sent.
                var sparse = new RelayMsg { T = "", Id = null, Token = "", Key = null, Session = "", Name = null, Error = "", Flag = null };
                await RelayFrames.WriteAsync(p.viewer.GetStream(), full);
                await RelayFrames.WriteAsync(p.viewer.GetStream(), sparse);
                Assert.Equivalent(full, await RelayFrames.ReadAsync(p.host.GetStream()), strict: true);
                Assert.Equivalent(sparse, await RelayFrames.ReadAsync(p.host.GetStream()), strict: true);
            }
        }

        [Fact]
        public async Task RelayFrames_WrongMagicOrLength_Throws()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                Stream hs = p.host.GetStream(), vs = p.viewer.GetStream();
                // Three bad frames are sent in turn: a frame whose length is correct but whose
                // body header the reader refuses, a zero-length frame, and a frame claiming one
                // byte over 64 KiB. The last two carry no body bytes, so the reader must reject
                // them on the length alone. If it waited for body bytes, it would hang.
                var body = Body.Make(w => { w.Write("VTR2"); w.Write(3); w.Write("t"); });
                foreach (var frame in new[] { Frame(body.Length, body), Frame(0, Body.Empty), Frame(64 * 1024 + 1, Body.Empty) })
                {
                    await vs.WriteAsync(frame, 0, frame.Length);
                    await Assert.ThrowsAsync<InvalidDataException>(() => RelayFrames.ReadAsync(hs));
                }
            }
        }

        // ---------- network helpers ----------

        [Fact]
        public async Task ReadExact_GathersPiecesInLittleEndian()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                Stream hs = p.host.GetStream(), vs = p.viewer.GetStream();
                // The read is started before any data is sent. After 4 of the 12 bytes and a
                // pause, it must still be waiting, which shows it does not return a partial
                // buffer.
                var read = NetUtil.ReadExactAsync(hs, 12, None);
                var b = new byte[4];
                NetUtil.WriteInt32LE(b, 0, 0x01020304);
                await vs.WriteAsync(b, 0, 4);
                await Task.Delay(50);
                Assert.False(read.IsCompleted);
                await vs.WriteAsync(NetUtil.UInt64LE(0x0A0B0C0D0E0F1011), 0, 8);
                var got = await read;
                // The bytes are little-endian: 0x01020304 arrives as 04 03 02 01, and the 64-bit
                // value follows lowest byte first.
                Assert.Equal(new byte[] { 4, 3, 2, 1, 0x11, 0x10, 0x0F, 0x0E, 0x0D, 0x0C, 0x0B, 0x0A }, got);
                Assert.Equal(0x01020304, NetUtil.ReadInt32LE(got, 0));
            }
        }

        [Fact]
        public async Task ReadExact_PeerClosesFirst_ThrowsEndOfStream()
        {
            var p = await PairAsync();
            using (p.host) using (p.viewer)
            {
                // Only 3 bytes are sent before the close, so a 4-byte read must throw
                // EndOfStreamException rather than return a short buffer.
                await p.viewer.GetStream().WriteAsync(new byte[3], 0, 3);
                p.viewer.Close();
                await Assert.ThrowsAsync<EndOfStreamException>(() => NetUtil.ReadExactAsync(p.host.GetStream(), 4, None));
            }
        }

        // ---------- byte and crypto helpers ----------

        [Fact]
        public void Body_And_Bytes_RoundTrip()
        {
            // The values are read back in the order they were written, a string and then an Int32.
            // Reading them in another order would misread the bytes.
            var body = Body.Make(w => { w.Write("이름"); w.Write(42); });
            using (var r = Body.Read(body))
            {
                Assert.Equal("이름", r.ReadString());
                Assert.Equal(42, r.ReadInt32());
            }
            // An empty part adds nothing, and Slice takes an offset and a count: offset 1 and
            // count 2 of {1,2,3} give {2,3}.
            var joined = CryptoUtil.Concat(new byte[] { 1, 2 }, Body.Empty, new byte[] { 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, joined);
            Assert.Equal(new byte[] { 2, 3 }, CryptoUtil.Slice(joined, 1, 2));
        }

        [Fact]
        public void RandomInt_StaysWithinMinInclusiveMaxExclusive()
        {
            // RandomInt(-3, 4) includes -3 and excludes 4, which leaves the seven values -3
            // through 3. Index v + 3 maps them to slots 0 to 6, and after 2000 draws every slot
            // must have been hit.
            var seen = new bool[7];
            for (int i = 0; i < 2000; i++)
            {
                int v = CryptoUtil.RandomInt(-3, 4);
                Assert.InRange(v, -3, 3);
                seen[v + 3] = true;
            }
            Assert.All(seen, Assert.True);
        }

        [Fact]
        public void Hkdf32_SeparatesKeysByInfo()
        {
            var ikm = CryptoUtil.RandomBytes(32);
            var salt = CryptoUtil.RandomBytes(32);
            // The same input and info must give the same 32 bytes every time. Changing only the
            // info string must give a different key.
            var enc = CryptoUtil.Hkdf32(ikm, salt, "vtremote2 v2h enc");
            Assert.Equal(32, enc.Length);
            Assert.Equal(enc, CryptoUtil.Hkdf32(ikm, salt, "vtremote2 v2h enc"));
            Assert.NotEqual(enc, CryptoUtil.Hkdf32(ikm, salt, "vtremote2 v2h mac"));
        }

        [Fact]
        public void FixedTimeEquals_FalseForOtherLengthOrContent()
        {
            var a = new byte[] { 1, 2, 3 };
            Assert.True(CryptoUtil.FixedTimeEquals(a, new byte[] { 1, 2, 3 }));
            // Arrays of different lengths give false rather than an exception.
            Assert.False(CryptoUtil.FixedTimeEquals(a, new byte[] { 1, 2 }));
            Assert.False(CryptoUtil.FixedTimeEquals(a, new byte[] { 1, 2, 4 }));
        }
    }
}
