using System;
using System.Text;

namespace ZentaTor.APE.Misc
{
    /// <summary>
    /// Codes text as lower-case hex of its UTF-8 bytes, so it passes through fields that are
    /// lower-cased or limited to tokens, and decodes it back.
    /// </summary>
    public static class StringCoder
    {
        public static string EncryptString(string text)
        {
            StringBuilder coded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                coded.Append(b.ToString("x2"));
            return coded.ToString();
        }

        public static string DecryptString(string coded)
        {
            byte[] bytes = new byte[coded.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(coded.Substring(2 * i, 2), 16);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
