/*
 * Wraps BouncyCastle SM2 and SM3 on the sm2p256v1 curve, with keys and signatures passed as hex
 * text. GenerateKeyPair produces a pair, Sign uses the private key and Verify the public key. Sm3
 * is the bare digest also used for machine codes and payload hashes.
 */
using System;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace Melritia.Infrastructure.Licensing
{
    /// <summary>国密 SM2 签名（曲线 sm2p256v1，摘要 SM3）与 SM3 摘要；密钥一律以十六进制文本保存。</summary>
    public static class Sm2
    {
        private static readonly ECDomainParameters Domain = new(GMNamedCurves.GetByName("sm2p256v1"));

        /// <summary>生成新密钥对：私钥 32 字节，公钥为未压缩点（04 开头）。</summary>
        public static (string PrivateHex, string PublicHex) GenerateKeyPair()
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            var kp = gen.GenerateKeyPair();
            // The private scalar padded to 32 bytes gives 64 hex characters; the uncompressed
            // public point is 65 bytes, 130 hex characters.
            return (Hex.ToHexString(BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)kp.Private).D)),
                    Hex.ToHexString(((ECPublicKeyParameters)kp.Public).Q.GetEncoded(false)));
        }

        /// <summary>用私钥签名，返回 DER 编码签名的十六进制。</summary>
        public static string Sign(string privateHex, byte[] data)
        {
            // No user ID is given, so signing and verifying both rely on the library default and
            // must keep doing so to match. SM2 uses a random nonce, so signing the same payload
            // twice gives different signatures.
            var signer = new SM2Signer();
            signer.Init(true, new ECPrivateKeyParameters(new BigInteger(privateHex, 16), Domain));
            signer.BlockUpdate(data, 0, data.Length);
            return Hex.ToHexString(signer.GenerateSignature());
        }

        /// <summary>用公钥验签；签名或公钥格式不对也按验签失败处理。</summary>
        public static bool Verify(string publicHex, byte[] data, string signatureHex)
        {
            // Bad hex, a point not on the curve or a malformed DER signature all end as false,
            // which cannot be told apart from a wrong signature.
            try
            {
                var signer = new SM2Signer();
                signer.Init(false, new ECPublicKeyParameters(Domain.Curve.DecodePoint(Hex.Decode(publicHex)), Domain));
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Hex.Decode(signatureHex));
            }
            catch (Exception) { return false; }
        }

        /// <summary>SM3 摘要。</summary>
        public static byte[] Sm3(byte[] data)
        {
            var digest = new SM3Digest();
            digest.BlockUpdate(data, 0, data.Length);
            var hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return hash;
        }
    }
}
