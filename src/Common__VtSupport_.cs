/*
 * Implements the program's two wire formats and the helpers they share. PeerChannel first
 * exchanges length-prefixed plaintext handshake messages, with the host speaking first and the
 * viewer answering. It then derives per-direction AES and HMAC keys plus an auth key from a P-256
 * ECDH secret, and carries typed messages as encrypted records bound to a counter. RelayFrames
 * carries plaintext relay control messages as length-prefixed bodies holding a magic string, a
 * version, a type and optional strings. Body builds and parses those bodies, NetUtil handles exact
 * reads, little-endian integers and cancellable TCP connects, and CryptoUtil supplies randomness,
 * hashing, key expansion and byte-array helpers.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VtRemote.Common
{
    /// <summary>
    /// 연결 A(중계서버)와 연결 B(뷰어-호스트) 중, 중계가 절대 읽을 수 없는 쪽.
    /// TCP 위에서 ECDH(P-256)로 세션 키를 만들고 AES-256 + HMAC 으로 암호화한다.
    /// </summary>
    public sealed class PeerChannel : IDisposable
    {
        /// <summary>
        /// Upper bound on an encrypted record's payload length. It caps the buffer ReceiveAsync
        /// allocates from a length read off the wire.
        /// </summary>
        const int MaxRecord = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound on a handshake message body read by ReadPlainAsync.
        /// </summary>
        const int MaxPlain = 16 * 1024;
        const int Pbkdf2Iterations = 100000;
        /// <summary>
        /// Each handshake message starts with its side's magic string, so a mismatched or older
        /// peer fails on the first read.
        /// </summary>
        const string HostMagic = "VTRH2";
        const string ViewerMagic = "VTRV2";

        readonly Stream _s;
        readonly Aes _encSend, _encRecv;
        readonly HMACSHA256 _macSend, _macRecv;
        /// <summary>
        /// Per-direction record counters that start at 0 on both ends. The sender's Nth record is
        /// MAC'd with N, so records can only be accepted in the order they were sent.
        /// </summary>
        ulong _sendCounter, _recvCounter;
        /// <summary>
        /// Serializes SendAsync so that incrementing the counter and writing the record happen
        /// together, which keeps records on the stream in counter order.
        /// </summary>
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public byte[] AuthKey { get; }
        public string RemoteName { get; }
        public byte[] PasswordSalt { get; }

        /// <summary>
        /// send and recv are already oriented for this side: the host passes h2v as send, and the
        /// viewer passes v2h as send.
        /// </summary>
        PeerChannel(Stream s, Keys send, Keys recv, byte[] authKey, string remoteName, byte[] salt)
        {
            _s = s;
            _encSend = MakeAes(send.Enc);
            _encRecv = MakeAes(recv.Enc);
            _macSend = new HMACSHA256(send.Mac);
            _macRecv = new HMACSHA256(recv.Mac);
            AuthKey = authKey;
            RemoteName = remoteName;
            PasswordSalt = salt;
        }

        static Aes MakeAes(byte[] key)
        {
            var a = Aes.Create();
            a.Mode = CipherMode.CBC;
            a.Padding = PaddingMode.PKCS7;
            a.Key = key;
            return a;
        }

        /// <summary>
        /// Host side of the handshake: sends magic, public key, a fresh 32-byte nonce, the password
        /// salt and the host name, then reads the viewer's magic, public key and name. If staticKey
        /// is given, it is used and left to the caller to dispose. Otherwise a throwaway key is
        /// created here and disposed in finally.
        /// </summary>
        public static async Task<PeerChannel> HandshakeAsHostAsync(Stream s, string hostName, byte[] salt, CancellationToken ct, ECDiffieHellman staticKey = null)
        {
            var temp = staticKey == null ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
            try
            {
                var ecdh = staticKey ?? temp;
                byte[] pubH = ExportPub(ecdh), nonce = CryptoUtil.RandomBytes(32);
                // Byte arrays are written as an Int32 length followed by the bytes, which is the
                // layout ReadBlob expects on the viewer side.
                await WritePlainAsync(s, Body.Make(w => { w.Write(HostMagic); w.Write(pubH.Length); w.Write(pubH); w.Write(nonce); w.Write(salt.Length); w.Write(salt); w.Write(hostName); }), ct).ConfigureAwait(false);
                using (var r = Body.Read(await ReadPlainAsync(s, ct).ConfigureAwait(false)))
                {
                    if (r.ReadString() != ViewerMagic) throw new InvalidDataException("프로토콜이 맞지 않습니다. 양쪽 프로그램 버전을 확인하세요.");
                    // ReadBlob accepts up to 256 bytes, but Derive then requires exactly 64 (X||Y
                    // of a P-256 point).
                    byte[] pubV = ReadBlob(r, 256);
                    string remoteName = r.ReadString();
                    Keys v2h, h2v; byte[] auth;
                    // Both sides pass pubH and pubV in the same order, so the salt and all derived
                    // keys match on each end.
                    Derive(ecdh, pubV, pubH, pubV, nonce, out v2h, out h2v, out auth);
                    return new PeerChannel(s, h2v, v2h, auth, remoteName, salt);
                }
            }
            finally
            {
                if (temp != null) temp.Dispose();
            }
        }

        /// <summary>
        /// Viewer side of the handshake: reads the host message, optionally pins the host key,
        /// answers with its own fresh ephemeral key, and derives the same key set.
        /// </summary>
        public static async Task<PeerChannel> HandshakeAsViewerAsync(Stream s, string viewerName, CancellationToken ct, byte[] expectedHostPub = null)
        {
            using (var r = Body.Read(await ReadPlainAsync(s, ct).ConfigureAwait(false)))
            {
                if (r.ReadString() != HostMagic) throw new InvalidDataException("프로토콜이 맞지 않습니다. 양쪽 프로그램 버전을 확인하세요.");
                byte[] pubH = ReadBlob(r, 256);
                // BinaryReader.ReadBytes returns fewer bytes at the end of the body instead of
                // throwing, hence the explicit length check.
                byte[] nonce = r.ReadBytes(32);
                if (nonce.Length != 32) throw new InvalidDataException("잘못된 핸드셰이크");
                byte[] salt = ReadBlob(r, 64);
                string hostName = r.ReadString();
                // Pinning is checked before the viewer sends anything, so a mismatched key ends
                // the handshake without revealing the viewer's key or name.
                if (expectedHostPub != null && !CryptoUtil.FixedTimeEquals(pubH, expectedHostPub))
                    throw new CryptographicException("중계서버 공개키가 설정과 다릅니다. 가짜 서버일 수 있어 연결하지 않습니다.");
                using (var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
                {
                    byte[] pubV = ExportPub(ecdh);
                    await WritePlainAsync(s, Body.Make(w => { w.Write(ViewerMagic); w.Write(pubV.Length); w.Write(pubV); w.Write(viewerName); }), ct).ConfigureAwait(false);
                    Keys v2h, h2v; byte[] auth;
                    Derive(ecdh, pubH, pubH, pubV, nonce, out v2h, out h2v, out auth);
                    return new PeerChannel(s, v2h, h2v, auth, hostName, salt);
                }
            }
        }

        /// <summary>
        /// Returns the uncompressed point as X||Y without a format prefix; for P-256 that is 32 +
        /// 32 = 64 bytes.
        /// </summary>
        public static byte[] ExportPub(ECDiffieHellman ecdh)
        {
            var p = ecdh.ExportParameters(false);
            return CryptoUtil.Concat(p.Q.X, p.Q.Y);
        }

        /// <summary>
        /// DeriveKeyFromHash with SHA-256 turns the ECDH shared secret into 32 bytes. The HKDF salt
        /// SHA-256(pubH||pubV||nonce) ties every key to both public keys and the host's nonce. Five
        /// distinct info labels split this into independent 32-byte keys.
        /// </summary>
        static void Derive(ECDiffieHellman me, byte[] otherPub, byte[] pubH, byte[] pubV, byte[] nonce,
                           out Keys v2h, out Keys h2v, out byte[] auth)
        {
            // Rejects anything that is not exactly two 32-byte coordinates before building the
            // peer's public key.
            if (otherPub.Length != 64) throw new InvalidDataException("잘못된 공개키");
            var prm = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = CryptoUtil.Slice(otherPub, 0, 32), Y = CryptoUtil.Slice(otherPub, 32, 32) } };
            byte[] raw;
            using (var op = ECDiffieHellman.Create(prm)) raw = me.DeriveKeyFromHash(op.PublicKey, HashAlgorithmName.SHA256);
            byte[] salt = CryptoUtil.Sha256(CryptoUtil.Concat(pubH, pubV, nonce));
            v2h = new Keys { Enc = CryptoUtil.Hkdf32(raw, salt, "vtremote2 v2h enc"), Mac = CryptoUtil.Hkdf32(raw, salt, "vtremote2 v2h mac") };
            h2v = new Keys { Enc = CryptoUtil.Hkdf32(raw, salt, "vtremote2 h2v enc"), Mac = CryptoUtil.Hkdf32(raw, salt, "vtremote2 h2v mac") };
            auth = CryptoUtil.Hkdf32(raw, salt, "vtremote2 auth");
            // The intermediate secret is wiped once all keys have been expanded from it.
            Array.Clear(raw, 0, raw.Length);
        }

        /// <summary>
        /// PBKDF2-HMAC-SHA256 with the host-supplied salt stretches the password into a 32-byte
        /// key. The same password and salt always yield the same key, so host and viewer can
        /// compare proofs.
        /// </summary>
        public static byte[] PasswordKey(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }

        /// <summary>
        /// The proof is an HMAC keyed with this session's AuthKey, so it differs for every
        /// handshake and cannot be replayed on another channel.
        /// </summary>
        public byte[] MakeProof(byte[] passwordKey) { return CryptoUtil.HmacSha256(AuthKey, passwordKey); }
        public bool CheckProof(byte[] proof, byte[] passwordKey)
        {
            // A missing password key or a proof that is not 32 bytes (the HMAC-SHA256 size) is
            // rejected without computing anything.
            if (passwordKey == null || proof.Length != 32) return false;
            return CryptoUtil.FixedTimeEquals(proof, MakeProof(passwordKey));
        }

        /// <summary>
        /// Record layout: 4-byte LE payload length, 16-byte random IV, AES-CBC ciphertext of (type
        /// byte || body), then a 32-byte HMAC over counter||IV||ciphertext. For example, a 20-byte
        /// body gives 21 plaintext bytes, PKCS7 pads that to 32, and the payload is 16 + 32 + 32 =
        /// 80.
        /// </summary>
        public async Task SendAsync(MsgType type, byte[] body, CancellationToken ct = default)
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var plain = new byte[1 + body.Length];
                plain[0] = (byte)type;
                Buffer.BlockCopy(body, 0, plain, 1, body.Length);
                var iv = CryptoUtil.RandomBytes(16);
                byte[] cipher;
                using (var enc = _encSend.CreateEncryptor(_encSend.Key, iv))
                    cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                // The counter is post-incremented, so the first record is MAC'd with 0, matching
                // the receiver's starting value.
                var mac = _macSend.ComputeHash(CryptoUtil.Concat(NetUtil.UInt64LE(_sendCounter++), iv, cipher));
                int payloadLen = 16 + cipher.Length + 32;
                var rec = new byte[4 + payloadLen];
                NetUtil.WriteInt32LE(rec, 0, payloadLen);
                Buffer.BlockCopy(iv, 0, rec, 4, 16);
                Buffer.BlockCopy(cipher, 0, rec, 20, cipher.Length);
                Buffer.BlockCopy(mac, 0, rec, 20 + cipher.Length, 32);
                await _s.WriteAsync(rec, 0, rec.Length, ct).ConfigureAwait(false);
            }
            finally { _sendLock.Release(); }
        }

        /// <summary>
        /// Reads one record and verifies its MAC before decrypting. Padding is therefore only
        /// checked on authenticated data. This method takes no lock, and each call consumes the
        /// next counter value.
        /// </summary>
        public async Task<(MsgType type, byte[] body)> ReceiveAsync(CancellationToken ct = default)
        {
            var lenb = await NetUtil.ReadExactAsync(_s, 4, ct).ConfigureAwait(false);
            int len = NetUtil.ReadInt32LE(lenb, 0);
            // Minimum 64 = 16 IV + one 16-byte cipher block + 32 MAC. The ciphertext part (len -
            // 48) must be whole AES blocks. A negative length from a high-bit LE read also fails
            // here.
            if (len < 64 || len > MaxRecord || (len - 48) % 16 != 0) throw new InvalidDataException("잘못된 레코드 길이");
            var rec = await NetUtil.ReadExactAsync(_s, len, ct).ConfigureAwait(false);
            int cipherLen = len - 48;
            var iv = CryptoUtil.Slice(rec, 0, 16);
            var cipher = CryptoUtil.Slice(rec, 16, cipherLen);
            var tag = CryptoUtil.Slice(rec, 16 + cipherLen, 32);
            // The expected counter advances on every record read, including one whose MAC then
            // fails.
            var expect = _macRecv.ComputeHash(CryptoUtil.Concat(NetUtil.UInt64LE(_recvCounter++), iv, cipher));
            if (!CryptoUtil.FixedTimeEquals(tag, expect))
                throw new CryptographicException("데이터 위변조가 감지되어 연결을 끊습니다.");
            byte[] plain;
            using (var dec = _encRecv.CreateDecryptor(_encRecv.Key, iv))
                plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            // The first plaintext byte is the message type, and the remaining bytes (possibly
            // none) are the body.
            if (plain.Length < 1) throw new InvalidDataException("빈 레코드");
            return ((MsgType)plain[0], CryptoUtil.Slice(plain, 1, plain.Length - 1));
        }

        /// <summary>
        /// Handshake framing: 4-byte LE length, then the body, with no encryption.
        /// </summary>
        static async Task WritePlainAsync(Stream s, byte[] data, CancellationToken ct)
        {
            var b = new byte[4 + data.Length];
            NetUtil.WriteInt32LE(b, 0, data.Length);
            Buffer.BlockCopy(data, 0, b, 4, data.Length);
            await s.WriteAsync(b, 0, b.Length, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Rejects zero, negative or over-16 KiB lengths before allocating the buffer.
        /// </summary>
        static async Task<byte[]> ReadPlainAsync(Stream s, CancellationToken ct)
        {
            var lenb = await NetUtil.ReadExactAsync(s, 4, ct).ConfigureAwait(false);
            int len = NetUtil.ReadInt32LE(lenb, 0);
            if (len <= 0 || len > MaxPlain) throw new InvalidDataException("잘못된 핸드셰이크 길이");
            return await NetUtil.ReadExactAsync(s, len, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads an Int32 length and that many bytes, rejecting lengths outside 1..max and short
        /// reads at the end of the body.
        /// </summary>
        static byte[] ReadBlob(BinaryReader r, int max)
        {
            int len = r.ReadInt32();
            if (len <= 0 || len > max) throw new InvalidDataException("잘못된 핸드셰이크 데이터");
            var b = r.ReadBytes(len);
            if (b.Length != len) throw new InvalidDataException("잘못된 핸드셰이크 데이터");
            return b;
        }

        /// <summary>
        /// The stream passed in is not disposed here; closing it remains with whoever opened it.
        /// </summary>
        public void Dispose()
        {
            _encSend.Dispose(); _encRecv.Dispose();
            _macSend.Dispose(); _macRecv.Dispose();
            _sendLock.Dispose();
        }

        sealed class Keys { public byte[] Enc = new byte[0], Mac = new byte[0]; }
    }

    // ---------- 중계 프레임(평문) ----------
    public sealed class RelayMsg
    {
        /// <summary>
        /// Fields are written and read in a fixed order by RelayFrames. T and Ver always go on the
        /// wire, and the other fields are optional.
        /// </summary>
        public string T { get; set; } = "";
        public int Ver { get; set; } = 3;
        public string Id { get; set; }
        public string Token { get; set; }
        public string Key { get; set; }
        public string Session { get; set; }
        public string Name { get; set; }
        public string Error { get; set; }
        public string Flag { get; set; }
    }

    public static class RelayFrames
    {
        /// <summary>
        /// Cap on a relay frame body, checked before its buffer is allocated.
        /// </summary>
        const int MaxBody = 64 * 1024;
        const string Magic = "VTR3";

        public static async Task WriteAsync(Stream s, RelayMsg m, CancellationToken ct = default)
        {
            var body = Body.Make(w =>
            {
                w.Write(Magic);
                w.Write(m.Ver);
                w.Write(m.T ?? "");
                // The order of these optional fields must match the initializer order in ReadAsync
                // exactly.
                Opt(w, m.Id); Opt(w, m.Token); Opt(w, m.Key); Opt(w, m.Session);
                Opt(w, m.Name); Opt(w, m.Error); Opt(w, m.Flag);
            });
            var f = new byte[4 + body.Length];
            NetUtil.WriteInt32LE(f, 0, body.Length);
            Buffer.BlockCopy(body, 0, f, 4, body.Length);
            await s.WriteAsync(f, 0, f.Length, ct).ConfigureAwait(false);
            // Flushing makes each control frame go out immediately instead of waiting in a
            // buffered stream.
            await s.FlushAsync(ct).ConfigureAwait(false);
        }

        public static async Task<RelayMsg> ReadAsync(Stream s, CancellationToken ct = default)
        {
            var lenb = await NetUtil.ReadExactAsync(s, 4, ct).ConfigureAwait(false);
            int len = NetUtil.ReadInt32LE(lenb, 0);
            if (len <= 0 || len > MaxBody) throw new InvalidDataException("잘못된 프레임 길이");
            var body = await NetUtil.ReadExactAsync(s, len, ct).ConfigureAwait(false);
            using (var r = Body.Read(body))
            {
                if (r.ReadString() != Magic) throw new InvalidDataException("프로토콜이 맞지 않습니다. 프로그램을 최신 버전으로 바꾸세요.");
                return new RelayMsg
                {
                    Ver = r.ReadInt32(), T = r.ReadString(),
                    Id = Opt(r), Token = Opt(r), Key = Opt(r), Session = Opt(r), Name = Opt(r), Error = Opt(r), Flag = Opt(r)
                };
            }
        }

        /// <summary>
        /// Each optional string is a presence byte followed by the length-prefixed string only when
        /// present. A null Id costs one byte (false) and reads back as null rather than "".
        /// </summary>
        static void Opt(BinaryWriter w, string v) { w.Write(v != null); if (v != null) w.Write(v); }
        static string Opt(BinaryReader r) { return r.ReadBoolean() ? r.ReadString() : null; }
    }

    public static class Body
    {
        public static byte[] Make(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the writer is disposed, so ToArray
                // still reads it.
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) write(w);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The reader owns the MemoryStream, so disposing the reader releases both.
        /// </summary>
        public static BinaryReader Read(byte[] body) { return new BinaryReader(new MemoryStream(body), Encoding.UTF8); }

        public static readonly byte[] Empty = new byte[0];
    }

    public static class NetUtil
    {
        /// <summary>
        /// A single ReadAsync may return fewer bytes than asked for, so this loops until count is
        /// satisfied. A 0 return means the peer closed, which is turned into EndOfStreamException.
        /// </summary>
        public static async Task ReadExactAsync(Stream s, byte[] buf, int off, int count, CancellationToken ct)
        {
            while (count > 0)
            {
                int n = await s.ReadAsync(buf, off, count, ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException("연결이 끊어졌습니다.");
                off += n; count -= n;
            }
        }

        public static async Task<byte[]> ReadExactAsync(Stream s, int count, CancellationToken ct)
        {
            var b = new byte[count];
            await ReadExactAsync(s, b, 0, count, ct).ConfigureAwait(false);
            return b;
        }

        public static void WriteInt32LE(byte[] b, int off, int v)
        {
            // Little-endian: 0x00012345 is stored as 45 23 01 00.
            b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); b[off + 2] = (byte)(v >> 16); b[off + 3] = (byte)(v >> 24);
        }

        public static int ReadInt32LE(byte[] b, int off)
        {
            // A set top bit in the fourth byte yields a negative int, which the callers' length
            // checks reject.
            return b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24);
        }

        public static byte[] UInt64LE(ulong v)
        {
            var b = new byte[8];
            // Byte i holds bits 8i..8i+7, so a counter value of 1 becomes 01 00 00 00 00 00 00 00.
            for (int i = 0; i < 8; i++) b[i] = (byte)(v >> (8 * i));
            return b;
        }

        public static async Task<TcpClient> ConnectAsync(string host, int port, CancellationToken ct)
        {
            var c = new TcpClient { NoDelay = true };
            try
            {
                var t = c.ConnectAsync(host, port);
                // Task.Delay(Infinite, ct) only finishes when ct is cancelled, so this race lets
                // cancellation interrupt a connect that has no token of its own.
                if (await Task.WhenAny(t, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false) != t)
                {
                    c.Close();
                    // Observes the abandoned connect task's exception so a fault after Close does
                    // not go unobserved.
                    t.ContinueWith(x => x.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    ct.ThrowIfCancellationRequested();
                }
                // Awaiting t here rethrows any connect error, which the catch below handles by
                // closing the client.
                await t.ConfigureAwait(false);
                return c;
            }
            catch { c.Close(); throw; }
        }
    }

    public static class CryptoUtil
    {
        static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            // The shared generator instance is locked so concurrent callers do not use it at the
            // same time.
            lock (Rng) Rng.GetBytes(b);
            return b;
        }

        public static int RandomInt(int min, int max)
        {
            // 모듈러 바이어스 방지
            uint range = (uint)(max - min), limit = uint.MaxValue - uint.MaxValue % range;
            uint v;
            do { v = BitConverter.ToUInt32(RandomBytes(4), 0); } while (v >= limit);
            return (int)(min + (v % range));
        }

        public static byte[] Sha256(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }

        public static byte[] HmacSha256(byte[] key, byte[] data)
        {
            using (var h = new HMACSHA256(key)) return h.ComputeHash(data);
        }

        /// <summary>단순화한 HKDF(추출 후 32바이트 확장 1회). 키 분리용.</summary>
        public static byte[] Hkdf32(byte[] ikm, byte[] salt, string info)
        {
            // Extract step: PRK = HMAC(salt, ikm). Expand step: the first output block is
            // HMAC(PRK, info || 0x01), so different info strings yield unrelated 32-byte keys from
            // the same PRK.
            var prk = HmacSha256(salt, ikm);
            return HmacSha256(prk, Concat(Encoding.ASCII.GetBytes(info), new byte[] { 1 }));
        }

        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // A length mismatch returns at once. Equal-length inputs always scan every byte, ORing
            // the XOR differences so timing does not depend on where they differ.
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public static byte[] Concat(params byte[][] parts)
        {
            // The first pass sizes the output and the second copies the parts in argument order.
            int n = 0; foreach (var p in parts) n += p.Length;
            var o = new byte[n]; int off = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, o, off, p.Length); off += p.Length; }
            return o;
        }

        public static byte[] Slice(byte[] src, int off, int count)
        {
            // Copies into a new array, so the result does not share storage with src.
            var o = new byte[count];
            Buffer.BlockCopy(src, off, o, 0, count);
            return o;
        }
    }
}
