using System;
using System.Security.Cryptography;

namespace PelteTor.Common
{
    /// <summary>
    /// One 8-byte DES block (ECB, no padding) for the SEPC board login. PlayDes encrypts and gives
    /// the block as 16 ASCII hex digits; KickDes takes such 16 hex digits and decrypts them.
    /// </summary>
    public class DES64
    {
        private DES _des = DES.Create();

        public void SetKey(byte[] key)
        {
            _des.Key = key;
        }
        /// <summary>
        /// Decrypts the 16 hex characters at the start of input into 8 bytes.
        /// </summary>
        public void KickDes(ref byte[] output, byte[] input)
        {
            byte[] block = Convert.FromHexString(System.Text.Encoding.ASCII.GetString(input, 0, 16));
            Array.Copy(_des.DecryptEcb(block, PaddingMode.None), output, 8);
        }
        /// <summary>
        /// Encrypts the first 8 bytes of input into 16 ASCII hex characters.
        /// </summary>
        public void PlayDes(ref byte[] output, byte[] input)
        {
            byte[] block = _des.EncryptEcb(new ReadOnlySpan<byte>(input, 0, 8), PaddingMode.None);
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(block)), output, 16);
        }
    }
}
