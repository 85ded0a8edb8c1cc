using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenmeLia
{
    /// <summary>
    /// AES-256-CTR over an inner stream. Each direction has its own counter and keystream, so Read
    /// and Write may run on two threads at once.
    /// </summary>
    public sealed class AesCtrStream : Stream
    {
        private readonly Stream _inner;
        private readonly CtrState _readState;
        private readonly CtrState _writeState;
        private readonly byte[] _writeBuf = new byte[64 * 1024];

        /// <summary>
        /// Both ends derive the same key and two start counters from the secret; they stay in step
        /// only when both use the same secret and opposite isClient values.
        /// </summary>
        public AesCtrStream(Stream inner, string secret, bool isClient)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            _inner = inner;
            string s = secret ?? "";
            byte[] key = Sha256(s);
            // Only the first 16 of the 32 hash bytes become the starting counter of each
            // direction.
            byte[] c2s = Sha256("C2S|" + s);
            byte[] s2c = Sha256("S2C|" + s);
            CtrState c2sState = new CtrState(key, c2s);
            CtrState s2cState = new CtrState(key, s2c);
            // The client writes with the C2S counter and the server reads with it; S2C runs the
            // other way round.
            _writeState = isClient ? c2sState : s2cState;
            _readState = isClient ? s2cState : c2sState;
        }

        private static byte[] Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Read and Write lock different objects, so one direction never waits on the other.
            lock (_readState)
            {
                int n = _inner.Read(buffer, offset, count);
                // Only the n bytes actually received are XORed, so a short read, or a zero at end
                // of stream, keeps the keystream in step with the peer.
                if (n > 0)
                    _readState.Apply(buffer, offset, n);
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_writeState)
            {
                while (count > 0)
                {
                    // The data is encrypted in a copy, so the caller's buffer is left unchanged.
                    // For example, 150000 bytes go out as 65536, 65536 and 18928.
                    int n = Math.Min(count, _writeBuf.Length);
                    Buffer.BlockCopy(buffer, offset, _writeBuf, 0, n);
                    _writeState.Apply(_writeBuf, 0, n);
                    _inner.Write(_writeBuf, 0, n);
                    offset += n;
                    count -= n;
                }
            }
        }

        public override void Flush() { _inner.Flush(); }

        public override bool CanRead { get { return _inner.CanRead; } }
        public override bool CanWrite { get { return _inner.CanWrite; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return _inner.CanTimeout; } }

        public override int ReadTimeout
        {
            get { return _inner.ReadTimeout; }
            set { _inner.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return _inner.WriteTimeout; }
            set { _inner.WriteTimeout = value; }
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Errors from the inner stream are swallowed so that base.Dispose still runs.
                try { _inner.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>Counter, cipher and unused keystream of one direction.</summary>
        private sealed class CtrState
        {
            /// <summary>
            /// At most 256 blocks, which is 4096 bytes of keystream, per refill.
            /// </summary>
            private const int MaxBlocks = 256;
            private readonly ICryptoTransform _ecb;
            private readonly byte[] _counter = new byte[16];
            private readonly byte[] _counterBlocks = new byte[MaxBlocks * 16];
            private readonly byte[] _keystream = new byte[MaxBlocks * 16];
            private int _ksPos;
            private int _ksLen;

            public CtrState(byte[] key, byte[] iv)
            {
                Buffer.BlockCopy(iv, 0, _counter, 0, 16);
                using (Aes aes = Aes.Create())
                {
                    // ECB without padding only encrypts each counter block. CTR decrypts with the
                    // same XOR, so only an encryptor is needed.
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    _ecb = aes.CreateEncryptor();
                }
            }

            /// <summary>
            /// Leftover keystream is used before any refill, so splitting data across calls gives
            /// the same bytes as a single call.
            /// </summary>
            public void Apply(byte[] data, int offset, int count)
            {
                while (count > 0)
                {
                    if (_ksPos >= _ksLen)
                        Refill((count + 15) / 16);
                    int n = Math.Min(count, _ksLen - _ksPos);
                    for (int i = 0; i < n; i++)
                        data[offset + i] ^= _keystream[_ksPos + i];
                    _ksPos += n;
                    offset += n;
                    count -= n;
                }
            }

            // Encrypts the next counter values (one per 16-byte block) into the keystream buffer.
            private void Refill(int blocks)
            {
                if (blocks > MaxBlocks) blocks = MaxBlocks;
                for (int b = 0; b < blocks; b++)
                {
                    Buffer.BlockCopy(_counter, 0, _counterBlocks, b * 16, 16);
                    // Adds one to the 16-byte big-endian counter. A 0xFF byte wraps to zero and
                    // carries into the byte before it.
                    for (int i = 15; i >= 0; i--)
                    {
                        if (++_counter[i] != 0) break;
                    }
                }
                // The length is always a multiple of 16, as TransformBlock needs when there is no
                // padding.
                _ecb.TransformBlock(_counterBlocks, 0, blocks * 16, _keystream, 0);
                _ksPos = 0;
                _ksLen = blocks * 16;
            }
        }
    }
}
