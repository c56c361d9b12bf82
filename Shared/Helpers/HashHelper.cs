using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class HashHelper
    {
        /// <summary>The MD5 hash of the text's UTF-8 bytes, as Base64.</summary>
        public static string GetHashAsBase64String(string text) =>
            Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
