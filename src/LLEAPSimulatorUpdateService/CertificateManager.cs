/*
 * Decides whether a file is trusted and answers false instead of letting any exception escape. A
 * file whose path contains "trackerserver" in any letter case is accepted at once if the MD5 of
 * its contents matches one of two fixed digests. If it does not match, and for every other file,
 * the signer certificate is read from the file and checked against numbered trusted-certificate
 * entries in the app settings. Each entry must pass SignatureValidator.ValidateSignature, and its
 * remaining text is split on ';' into key:value claims that VerifyClaims compares with the
 * signer's issuer and subject.
 */
using Lleap.Common.CertificateManager;
using Lleap.Simulator.Update.Common;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using LLEAPSimulatorUpdateService.Services.SignatureValidator;

namespace LLEAPSimulatorUpdateService
{
    internal static class CertificateManager
    {
        /// <summary>
        /// Entries are read as trusted_certificate_1 up to trusted_certificate_N, where N is the
        /// count stored under this key.
        /// </summary>
        private const string APP_CONFIG_TRUSTED_CERTIFICATE_COUNT_KEY = "trusted_certificates_count";
        private const string APP_CONFIG_TRUSTED_CERTIFICATE_KEY_PREFIX = "trusted_certificate_";

        public static bool IsTrusted(string fileName)
        {
            Log.Info("Validating IsTrusted for file: {0}", fileName);
            try
            {
                // The whole path is lowercased before matching, so a folder name containing the
                // text also selects this branch. A digest mismatch falls through to the signature
                // check below rather than rejecting the file.
                if (fileName.ToLowerInvariant().Contains("trackerserver"))
                {
                    Log.Info("Encountered TrackerServer");
                    String hash = "";
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(fileName))
                        {
                            var hashBytes = md5.ComputeHash(stream);

                            StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                            foreach (byte b in hashBytes)
                            {
                                // Two lowercase hex digits per byte, so the 16-byte digest becomes
                                // a 32-character string comparable with the literals below.
                                sb.AppendFormat("{0:x2}", b);
                            }
                            hash = sb.ToString();
                        }
                    }

                    if (hash == "38ff2cafe53851327fcc41caffcb42e9" || hash == "7777bc38dfde37f196dfd34c3361ab5f")
                    {
                        Log.Info("TrackerServer accepted");
                        return true;
                    }
                }

                // Throws for a file without a signature, and the catch below turns that into
                // false.
                var signingCertificate = X509Certificate.CreateFromSignedFile(fileName);
                // Both library results are computed once before the loop and reused for every
                // configured entry. The first serves as the chain condition and the second as the
                // signature condition in the test below.
                var isCertificateSignedByZalrevelIntermediate = global::Lleap.Common.CertificateManager.CertificateManager.IsTrusted(fileName);
                var isSignatureValid = global::Lleap.Common.CertificateManager.CertificateManager.IsTrusted(fileName, false);

                
                // int.Parse throws if the count setting is missing or not numeric, which makes the
                // file untrusted. A count of zero or less skips the loop and also returns false.
                var trustedCertificateCount = int.Parse(ConfigurationManager.AppSettings.Get(APP_CONFIG_TRUSTED_CERTIFICATE_COUNT_KEY));
                for (int i = 1; i <= trustedCertificateCount; i++)
                {
                    var certificateString = ConfigurationManager.AppSettings.Get(string.Format("{0}{1}", APP_CONFIG_TRUSTED_CERTIFICATE_KEY_PREFIX, i));
                    // An empty entry, or one whose own signature fails, is skipped without ending
                    // the search.
                    if (String.IsNullOrEmpty(certificateString) || !SignatureValidator.ValidateSignature(certificateString))
                    {
                        continue;
                    }

                    var unsignedCertificateString = SignatureValidator.GetStringWithoutSignature(certificateString);
                    // The flag is searched for in the full signed text. A "verifyChain:true" pair
                    // left among the claims is ignored by VerifyClaims, because only iss and sub
                    // keys are checked.
                    var verifyChain = certificateString.Contains("verifyChain:true");
                    var trustedCertificateClaims = unsignedCertificateString.Split(';');


                    // The first entry whose claims all match accepts the file. Example: entry
                    // "iss:Acme;sub:Tool" without the flag passes when the issuer contains Acme,
                    // the subject contains Tool and the signature result is true.
                    if (trustedCertificateClaims.Length > 0 && VerifyClaims(signingCertificate, trustedCertificateClaims) && isSignatureValid && (!verifyChain || isCertificateSignedByZalrevelIntermediate))//If verifyChain is false then only the file's signature is validated, not the certificate chain.
                    {
                        Log.Info("Signing verified");
                        return true;
                    }
                }

                Log.Warning("Signature could not be verified against any certificate in the configuration"); return false;
            }
            catch(Exception exception)
            {
                Log.Error(exception, "Not signed");
                return false;
            }
        }

        /// <summary>
        /// Returns false at the first iss or sub claim whose value is not a substring of the
        /// certificate's issuer or subject. Other keys are ignored, so a list without iss or sub
        /// claims passes.
        /// </summary>
        private static bool VerifyClaims(X509Certificate signingCertificate, string[] trustedCertificateClaims)
        {
            var signingCertificateIssuer = signingCertificate.Issuer;
            var signingCertificateSubject = signingCertificate.Subject;

            for (int i = 0; i < trustedCertificateClaims.Length; i++)
            {
                // A claim without ':' makes tuple[1] throw, which IsTrusted's catch reports as
                // untrusted. A value that itself contains ':' is cut at its second colon.
                var tuple = trustedCertificateClaims[i].Split(':');
                var key = tuple[0];
                var value = tuple[1];
                switch (key)
                {
                    case "iss": if (!signingCertificateIssuer.Contains(value)) return false; break;
                    case "sub": if (!signingCertificateSubject.Contains(value)) return false; break;
                }
            }

            return true;
        }
    }
}
