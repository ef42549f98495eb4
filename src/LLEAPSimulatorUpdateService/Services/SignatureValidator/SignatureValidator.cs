using System;
using System.Security.Cryptography;
using System.Text;

namespace LLEAPSimulatorUpdateService.Services.SignatureValidator
{
    /// <summary>
    /// Checks the signature that each trusted certificate entry of App.config carries. An entry reads
    /// "&lt;claims&gt;;signature:&lt;base64&gt;", the signature being RSA (PKCS#1 v1.5, SHA-256) over the UTF-8 claims,
    /// made with the private key that belongs to the public key below; that private key is kept outside the
    /// sources, so an entry cannot be added or altered without it.
    /// </summary>
    public static class SignatureValidator
    {
        private const string SignatureSeparator = ";signature:";

        private const string PublicKey =
            "<RSAKeyValue><Modulus>qfjQahQB4Z7adhXXu+GiaGW2DAfmwlUhwQsbqyJ2izQoHr0eefs3uK1eG7KyaAUAnV1ebMOYo/p5NvGjWIQ3C5Q1/Jub/rsH9dPDxiAQ9qLmt28ysoRrMROnKOH6ikFpJv2vqkm/re2C9KFuduJ8k1VuyaDGXFmWEwL68ED/xFnUzTnQrji5nej0SQSGmo6LYuQO8BabR6k1U2nLnl0Bo1TO4p+AJiNBfwxyvazlPCIb+5+rtarSGuNqwjoAuaJc5Vrw/pLSbZ+HlwfwCb/xNmz3yT3qiAUZswJIn4d5mTCbSbGXSgXxmaIOAg9a2hHy2A9jEjjtNkA+iyt9UKOJGw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns false when the separator is missing or the signature part is not valid base64,
        /// and false when the signature does not verify against the claims. A null argument throws.
        /// </summary>
        public static bool ValidateSignature(string signed)
        {
            // The last separator is used, so claims that themselves contain ";signature:" still
            // split correctly at the final one.
            int separator = signed.LastIndexOf(SignatureSeparator, StringComparison.Ordinal);
            if (separator < 0)
            {
                return false;
            }

            try
            {
                var data = Encoding.UTF8.GetBytes(signed.Substring(0, separator));
                var signature = Convert.FromBase64String(signed.Substring(separator + SignatureSeparator.Length));
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // The signature covers exactly the UTF-8 bytes before the separator. Any
                    // change to the claims text, including whitespace, makes the check fail.
                    return rsa.VerifyData(data, "SHA256", signature);
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the claims part. A string with no separator comes back whole, so this never
        /// tells whether the entry was signed; call ValidateSignature for that.
        /// </summary>
        public static string GetStringWithoutSignature(string signed)
        {
            int separator = signed.LastIndexOf(SignatureSeparator, StringComparison.Ordinal);
            return separator < 0 ? signed : signed.Substring(0, separator);
        }
    }
}
