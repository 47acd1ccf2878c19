using System;
using System.Security.Cryptography;

namespace PelteTor.Common
{
    /// <summary>
    /// 单块 (8 字节) DES 加解密 (ECB, 无填充), 用于 SEPC 登录: Encrypt 加密为 16 个十六进制字符,
    /// Decrypt 解密 16 个十六进制字符
    /// </summary>
    public class DES64
    {
        private DES _des = DES.Create();

        public void SetKey(byte[] key)
        {
            _des.Key = key;
        }
        /// <summary>
        /// 解密: input 前 16 个十六进制字符 -> output 8 字节
        /// </summary>
        public void Decrypt(ref byte[] output, byte[] input)
        {
            byte[] block = Convert.FromHexString(System.Text.Encoding.ASCII.GetString(input, 0, 16));
            Array.Copy(_des.DecryptEcb(block, PaddingMode.None), output, 8);
        }
        /// <summary>
        /// 加密: input 前 8 字节 -> output 16 个十六进制字符
        /// </summary>
        public void Encrypt(ref byte[] output, byte[] input)
        {
            byte[] block = _des.EncryptEcb(new ReadOnlySpan<byte>(input, 0, 8), PaddingMode.None);
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(block)), output, 16);
        }
    }
}
