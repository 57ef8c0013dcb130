// Stand-in for the maker's utility library (NorthernApex.Utility), which cannot be had here.
using System.Security.Cryptography;
using System.Text;

namespace NorthernApex.Utility
{
    public static class Security
    {
        // SHA-256 of the UTF-8 text, as lower-case hex.
        public static string EncryptStringSHA256(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
