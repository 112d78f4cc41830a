// Stand-in for the InForum framework's InForum.Certificate.KeyStream (the framework cannot be had):
// a symmetric stream cipher over another stream, keyed by a text.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InForum.Certificate
{
    /// <summary>
    /// Writing encrypts into the inner stream, reading decrypts from it; the same key gives the
    /// same key stream (SHA-256 of the key and a block counter), so Write then Read round-trips.
    /// </summary>
    public class KeyStream : Stream
    {
        private readonly Stream inner;
        private readonly CryptoStreamMode mode;
        private readonly byte[] key;
        private byte[] block = new byte[0];
        private long counter;
        private int used;

        public KeyStream(Stream stream, CryptoStreamMode mode, string key)
        {
            inner = stream;
            this.mode = mode;
            this.key = Encoding.UTF8.GetBytes(key ?? string.Empty);
        }

        private byte Next()
        {
            if (used == block.Length)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] input = new byte[key.Length + 8];
                    Buffer.BlockCopy(key, 0, input, 0, key.Length);
                    Buffer.BlockCopy(BitConverter.GetBytes(counter++), 0, input, key.Length, 8);
                    block = sha.ComputeHash(input);
                }
                used = 0;
            }
            return block[used++];
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0, read;
            while (total < count && (read = inner.Read(buffer, offset + total, count - total)) > 0)
                total += read;
            for (int n = 0; n < total; n++)
                buffer[offset + n] ^= Next();
            return total;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] data = new byte[count];
            for (int n = 0; n < count; n++)
                data[n] = (byte)(buffer[offset + n] ^ Next());
            inner.Write(data, 0, count);
        }

        public override bool CanRead { get { return mode == CryptoStreamMode.Read; } }
        public override bool CanWrite { get { return mode == CryptoStreamMode.Write; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { inner.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
