using System;
using System.Security.Cryptography;
using System.Text;

namespace NFeSecurity.Core.Infra
{
    public static class Util
    {
        /// <summary>
        /// Check digit of the access key: weights 2 to 9 from the rightmost digit, repeating; a
        /// remainder of 0 or 1 gives "0", otherwise 11 minus the remainder.
        /// </summary>
        public static string Modulo11(string chave)
        {
            var soma = 0;
            var peso = 2;
            for (var i = chave.Length - 1; i >= 0; i--)
            {
                soma += (chave[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }

            var resto = soma % 11;
            return (resto < 2 ? 0 : 11 - resto).ToString();
        }

        /// <summary>
        /// hashCSRT of infRespTec: Base64 of the SHA-1 of the CSRT followed by the key.
        /// </summary>
        public static string HashB64(string csrt, string chave)
        {
            using (var sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(csrt + chave)));
            }
        }

        public static string ConvertByteToStringHex(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                hex.Append(b.ToString("X2"));
            return hex.ToString();
        }

        public static string ConvertStringToStringHex(string texto)
        {
            return ConvertByteToStringHex(Encoding.ASCII.GetBytes(texto));
        }
    }
}
