using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Lleap.Common.CertificateManager
{
    /// <summary>
    /// Checks a signed file's Authenticode signer against the machine's certificate chain, the way WinVerifyTrust
    /// does for a PE file: the signature (PKCS#7 in the file's certificate table) must verify, the image hash it
    /// signs must be the file's own, the signer's certificate, where it names its uses, must be one for code signing,
    /// and (with verifyChain) it must chain, through the certificates that the signature carries, to a root that the
    /// machine trusts.
    /// </summary>
    public static class CertificateManager
    {
        /// <summary>
        /// OID of SpcIndirectDataContent. Signed content of any other type is not an Authenticode
        /// image signature and is refused.
        /// </summary>
        private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";
        /// <summary>
        /// Code-signing extended key usage. A signer whose EKU extension lists other uses but not
        /// this one is refused.
        /// </summary>
        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

        /// <summary>
        /// Returns false rather than throwing: a missing file, a short or malformed image, a bad
        /// signature and a failed chain all end in the catch below. The whole file is read into
        /// memory.
        /// </summary>
        public static bool IsTrusted(string fileName, bool verifyChain = true)
        {
            try
            {
                var image = File.ReadAllBytes(fileName);
                // e_lfanew at 0x3C of the DOS header gives the offset of the "PE\0\0" signature,
                // which reads as 0x00004550 little-endian.
                int peHeader = BitConverter.ToInt32(image, 0x3C);
                if (BitConverter.ToUInt32(image, peHeader) != 0x00004550)
                {
                    return false;
                }

                // Optional header: the checksum and the certificate table entry (data directory 4) are left out of the hash.
                int optionalHeader = peHeader + 24;
                // 0x20B marks PE32+. Its data directories start 16 bytes later, so the certificate
                // entry is at optionalHeader+96+32=+128 for PE32 and +144 for PE32+.
                bool pe32Plus = BitConverter.ToUInt16(image, optionalHeader) == 0x20B;
                // CheckSum sits at offset 64 in both PE32 and PE32+.
                int checksumOffset = optionalHeader + 64;
                int certificateEntryOffset = optionalHeader + (pe32Plus ? 112 : 96) + 4 * 8;
                int tableOffset = BitConverter.ToInt32(image, certificateEntryOffset);
                int tableSize = BitConverter.ToInt32(image, certificateEntryOffset + 4);
                // The table must lie wholly inside the file and hold more than its 8-byte header.
                // The long cast keeps offset+size from overflowing int.
                if (tableOffset <= 0 || tableSize <= 8 || (long)tableOffset + tableSize > image.Length)
                {
                    return false;
                }

                // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType (2 = PKCS#7 SignedData), then the signature.
                int length = BitConverter.ToInt32(image, tableOffset);
                // Only the first WIN_CERTIFICATE is read. dwLength includes its own 8-byte header,
                // so the signature is length-8 bytes.
                if (BitConverter.ToUInt16(image, tableOffset + 6) != 2 || length <= 8 || length > tableSize)
                {
                    return false;
                }
                var signature = new byte[length - 8];
                Array.Copy(image, tableOffset + 8, signature, 0, signature.Length);

                var cms = new SignedCms();
                cms.Decode(signature);
                // Exactly one signer is accepted; its certificate is the one checked below.
                if (cms.ContentInfo.ContentType.Value != SpcIndirectDataOid || cms.SignerInfos.Count != 1)
                {
                    return false;
                }
                // true checks the signature alone. Chain building is done separately below so that
                // verifyChain can switch it off.
                cms.CheckSignature(true);

                // SpcIndirectDataContent ::= SEQUENCE { data SpcAttributeTypeAndOptionalValue, messageDigest DigestInfo }
                var indirectData = ReadSequence(cms.ContentInfo.Content, 0);
                // Skips the data element to reach messageDigest.
                int digestInfo = Skip(cms.ContentInfo.Content, indirectData.Item1);
                var digestInfoBody = ReadSequence(cms.ContentInfo.Content, digestInfo);
                var algorithm = ReadSequence(cms.ContentInfo.Content, digestInfoBody.Item1);
                var oid = ReadOid(cms.ContentInfo.Content, algorithm.Item1);
                // The digest is the OCTET STRING that follows the AlgorithmIdentifier.
                var digest = ReadOctets(cms.ContentInfo.Content, Skip(cms.ContentInfo.Content, digestInfoBody.Item1));

                // An unknown digest OID throws and so yields false.
                using (var hash = CreateHash(oid))
                {
                    // Everything is hashed except the 4-byte checksum, the 8-byte certificate
                    // table entry and the table itself. The four ranges must stay in file order.
                    hash.TransformBlock(image, 0, checksumOffset, null, 0);
                    hash.TransformBlock(image, checksumOffset + 4, certificateEntryOffset - checksumOffset - 4, null, 0);
                    hash.TransformBlock(image, certificateEntryOffset + 8, tableOffset - certificateEntryOffset - 8, null, 0);
                    hash.TransformFinalBlock(image, tableOffset + tableSize, image.Length - tableOffset - tableSize);
                    if (!hash.Hash.SequenceEqual(digest))
                    {
                        return false;
                    }
                }

                var signer = cms.SignerInfos[0].Certificate;
                using (var chain = new X509Chain())
                {
                    // Revocation is not consulted; only validity and trust of the chain count.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Intermediates carried in the signature let the chain reach a machine root
                    // even when they are not installed locally.
                    chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
                    var usages = signer?.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
                    // An absent EKU extension allows any use. The EKU test applies even when
                    // verifyChain is false.
                    return signer != null && (usages == null || usages.EnhancedKeyUsages[CodeSigningOid] != null) && (!verifyChain || chain.Build(signer));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a DigestInfo algorithm OID to a hash; the caller disposes it.
        /// </summary>
        private static HashAlgorithm CreateHash(string oid)
        {
            switch (oid)
            {
                case "1.3.14.3.2.26": return SHA1.Create();
                case "2.16.840.1.101.3.4.2.1": return SHA256.Create();
                case "2.16.840.1.101.3.4.2.2": return SHA384.Create();
                case "2.16.840.1.101.3.4.2.3": return SHA512.Create();
                default: throw new CryptographicException("Unknown digest algorithm " + oid);
            }
        }

        // DER: the tag at offset, its length, and where its contents start.
        private static Tuple<int, int> ReadHeader(byte[] der, int offset, byte tag)
        {
            if (der[offset] != tag)
            {
                throw new CryptographicException("Unexpected DER tag " + der[offset]);
            }
            int length = der[offset + 1];
            int start = offset + 2;
            // Short form holds lengths below 0x80. In long form the low 7 bits count the
            // big-endian length bytes: 0x82 0x01 0x2C gives length 300, with contents at offset+4.
            if (length > 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | der[start++];
                }
            }
            return Tuple.Create(start, length);
        }

        private static Tuple<int, int> ReadSequence(byte[] der, int offset)
        {
            return ReadHeader(der, offset, 0x30);
        }

        private static int Skip(byte[] der, int offset)
        {
            // Accepts any tag and returns the offset just past the element.
            var header = ReadHeader(der, offset, der[offset]);
            return header.Item1 + header.Item2;
        }

        private static byte[] ReadOctets(byte[] der, int offset)
        {
            var header = ReadHeader(der, offset, 0x04);
            return der.Skip(header.Item1).Take(header.Item2).ToArray();
        }

        private static string ReadOid(byte[] der, int offset)
        {
            var header = ReadHeader(der, offset, 0x06);
            // The first byte packs two arcs as 40*X+Y, so 0x60 gives "2.16". Later arcs are
            // base-128 with the high bit marking continuation: 0x86 0x48 is 6*128+72 = 840.
            var parts = new System.Collections.Generic.List<long> { der[header.Item1] / 40, der[header.Item1] % 40 };
            long value = 0;
            for (int i = header.Item1 + 1; i < header.Item1 + header.Item2; i++)
            {
                value = (value << 7) + (der[i] & 0x7F);
                if ((der[i] & 0x80) == 0)
                {
                    parts.Add(value);
                    value = 0;
                }
            }
            return string.Join(".", parts);
        }
    }
}
