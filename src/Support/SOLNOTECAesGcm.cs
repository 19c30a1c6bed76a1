using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Minimal AES-GCM encryption, decryption, and authentication tag, composed
    /// from AES-ECB + GHASH.
    ///
    /// Format: ciphertext || tag (16 bytes). The IV is 12 bytes; additional
    /// authenticated data is optional.
    /// </summary>
    public static class SOLNOTECAesGcm
    {
        public const Int32 tagLength = 16;
        public const Int32 ivLength  = 12;

        /// <summary>
        /// Encrypts plain with the 12-byte IV and optional additional authenticated
        /// data, returning ciphertext || tag.
        /// </summary>
        public static Byte[] encrypt(Byte[] key, Byte[] iv, Byte[] plain, Byte[] aad = null)
        {
            using(var aes = createAes(key))
            using(var ecb = aes.CreateEncryptor())
            {
                // H, the GHASH key, is the encryption of an all-zero block.
                var h       = blockECB(ecb, new Byte[tagLength]);
                var j0      = prepared(iv);

                // The counter starts at inc32(J0). J0 itself is kept for masking the tag.
                var cipher  = gctr(ecb, j0, plain ?? new Byte[0]);
                var tagMask = blockECB(ecb, j0);
                // GHASH covers the ciphertext, not the plaintext.
                var auth    = ghash(h, aad ?? new Byte[0], cipher);

                var output  = new Byte[cipher.Length + tagLength];
                // tag = E(J0) XOR GHASH.
                for (var i = 0; i < tagLength; i++) tagMask[i] ^= auth[i];

                Buffer.BlockCopy(cipher,  0, output, 0,          cipher.Length);
                Buffer.BlockCopy(tagMask, 0, output, cipher.Length, tagLength);

                return output;
            }
        }

        /// <summary>
        /// Authenticates and decrypts ciphertext || tag, returning null when the tag
        /// does not verify — never returns unauthenticated plaintext.
        /// </summary>
        public static Byte[] decrypt(Byte[] key, Byte[] iv, Byte[] cipherAndTag, Byte[] aad = null)
        {
            // Fewer than 16 bytes cannot hold a tag. Exactly 16 bytes means empty plaintext.
            if (cipherAndTag == null || cipherAndTag.Length < tagLength) return null;

            using(var aes = createAes(key))
            using(var ecb = aes.CreateEncryptor())
            {
                var h     = blockECB(ecb, new Byte[tagLength]);
                var j0    = prepared(iv);

                // For example, a 40-byte input splits into 24 bytes of ciphertext and a 16-byte
                // tag.
                var cipherLen = cipherAndTag.Length - tagLength;
                var cipher    = new Byte[cipherLen];
                Buffer.BlockCopy(cipherAndTag, 0, cipher, 0, cipherLen);

                var tagMask = blockECB(ecb, j0);
                var auth    = ghash(h, aad ?? new Byte[0], cipher);

                Int32 diff = 0;                                  // constant-time compare
                for (var i = 0; i < tagLength; i++) diff |= (tagMask[i] ^ auth[i] ^ cipherAndTag[cipherLen+i]);
                if (diff != 0) return null;

                // Decryption runs only after the tag has matched.
                return gctr(ecb, j0, cipher);
            }
        }

        private static Aes createAes(Byte[] key)
        {
            if (key == null) throw new ArgumentNullException("key");

            var aes    = Aes.Create();
            aes.Mode     = CipherMode.ECB;                       // for counter pad
            aes.Padding  = PaddingMode.None;
            // Aes rejects keys that are not 16, 24 or 32 bytes.
            aes.Key      = key;
            return aes;
        }
        private static Byte[] blockECB(ICryptoTransform ecb, Byte[] block)
        {
            var output = new Byte[tagLength];
            // ECB without padding maps one 16-byte block to exactly one 16-byte block.
            if (ecb.TransformBlock(block, 0, tagLength, output, 0) != tagLength)
                throw new CryptographicException("Unexpected ECB transformation for AES-GCM");
            return output;
        }
        private static Byte[] prepared(Byte[] iv)                // J0 = IV ‖ 0x00000001
        {
            if (iv == null || iv.Length != ivLength)
                throw new ArgumentException(string.Format("IV must be {0} bytes for AES-GCM", ivLength), "iv");

            var j0 = new Byte[tagLength];
            Buffer.BlockCopy(iv, 0, j0, 0, ivLength);
            j0[15] = 1;
            return j0;
        }
        /// <summary>GCTR: keystream starting at inc32(start); counter is big-endian 32-bit.</summary>
        private static Byte[] gctr(ICryptoTransform ecb, Byte[] start, Byte[] data)
        {
            var output = new Byte[data.Length];
            var counter = (Byte[])start.Clone();
            
            // The counter is incremented before each block, so the first keystream block uses
            // inc32(start).
            for (Int32 offset = 0; offset < data.Length; offset += tagLength)
            {
                // Only bytes 12 to 15 count up, wrapping within 32 bits without carrying into the
                // IV. For example, ..00 00 00 FF becomes ..00 00 01 00.
                for (Int32 step = 15; step >= ivLength; step--)
                {
                    if (++counter[step] != 0) break;
                }
                var keystream = blockECB(ecb, counter);
                // A short final block uses only the keystream bytes it needs, so output length
                // equals input length.
                var len  = Math.Min(tagLength, data.Length - offset);
                
                for (var i = 0; i < len; i++) output[offset+i] = (Byte)(data[offset+i] ^ keystream[i]);
            }
            return output;
        }
        private static Byte[] ghash(Byte[] h, Byte[] aad, Byte[] ciphertext)
        {
            // H is split into big-endian 64-bit halves.
            var    hHi    = get64(h, 0); var hLo       = get64(h, 8);
            UInt64 y0     = 0;           UInt64 y1     = 0;

            foreach (var data in new[] { aad, ciphertext })                 // aad then ciphertext
            {
                for (var offset = 0; offset < data.Length; offset += tagLength)
                {
                    var chunk    = new Byte[tagLength];
                    Buffer.BlockCopy(data, offset, chunk, 0, Math.Min(tagLength, data.Length-offset));                 // final chunk zero padded
                    y0    ^= get64(chunk, 0); y1   ^= get64(chunk, 8);
                    mult(ref y0, ref y1, hHi, hLo);
                }
            }

            // The lengths are in bits. For example, 20 bytes of aad gives 160.
            y0    ^= (UInt64)aad.Length * 8;                 // length block: bit counts
            y1    ^= (UInt64)ciphertext.Length * 8;
            mult(ref y0, ref y1, hHi, hLo);

            var tag = new Byte[tagLength];
            put64(y0, tag, 0); put64(y1, tag, 8);
            return tag;
        }
        /// <summary>128-bit carry-less multiply in GF(2^128), GCM bit order (SP 800-38D 6.3). V shifts right per step;
        /// on a low-bit carry it folds R (0xE1 << 56) back in.</summary>
        private static void mult(ref UInt64 x_hi, ref UInt64 x_lo, UInt64 y_hi, UInt64 y_lo)
        {
            UInt64 zHi    = 0;               UInt64 zLo    = 0;            // Results
            UInt64 vHi    = y_hi;            UInt64 vLo    = y_lo;         // = y, shifted each step

            for (var offset = 0; offset < 128; offset++)                          // one bit per step
            {
                // Step 0 reads the most significant bit of x_hi, following GCM's reflected bit
                // order.
                if (((offset<64? x_hi>>(63-offset)&1 : x_lo>>(127-offset)&1)) == 1)
                {
                    zHi  ^= vHi;
                    zLo  ^= vLo;
                }

                var carry = vLo & 1;                          // shift V right in GF(2^128)  <=

                vLo >>= 1;  if (vHi << 63 != 0) vLo |= 0x8000000000000000;
                vHi >>= 1;  if (carry != 0)    vHi ^= 0xe100000000000000;
            }

            x_hi = zHi;     x_lo = zLo;
        }
        /// 8 bytes at offset, read big-endian.
        private static UInt64 get64(Byte[] data, Int32 offset)
        {
            UInt64 output = 0;
            for (var i = 0; i < 8; i++) output = (output << 8) | data[offset+i];
            return output;
        }
        /// Writes value as 8 bytes big-endian at offset.
        private static void put64(UInt64 value, Byte[] data, Int32 offset)
        {
            for (var i = 7; i >= 0; i--) { data[offset+i] = (Byte)value; value >>= 8; }
        }
    }
}
