// Stand-in for Windows CNG (ECDsaCng, CngKey, CngKeyBlobFormat of System.Core), which Mono does not
// implement. Compiled into SelsaNo.exe only when the build is not on Windows; it holds just the members
// that Package.Open calls and hands the ECDSA P-256 math to the BouncyCastle.Cryptography package.
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    /// A P-256 public key from CNG's ECC public blob: "ECS1", key length 32 (both little-endian), then X and Y.
    sealed class CngKey
    {
        internal ECPublicKeyParameters Key;

        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPublicBlob || blob.Length != 72 || BitConverter.ToInt32(blob, 0) != 0x31534345 || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("Not a P-256 ECC public blob.");
            X9ECParameters p256 = ECNamedCurveTable.GetByName("P-256");
            var point = p256.Curve.CreatePoint(new BigInteger(1, blob, 8, 32), new BigInteger(1, blob, 40, 32));
            return new CngKey { Key = new ECPublicKeyParameters(point, new ECDomainParameters(p256.Curve, p256.G, p256.N, p256.H)) };
        }
    }

    sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;
        public ECDsaCng(CngKey key) { this.key = key; }

        /// ECDSA over the SHA-256 of data; the signature is r followed by s, 32 bytes each.
        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (signature.Length != 64) return false;
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var signer = new ECDsaSigner();
            signer.Init(false, key.Key);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose() { }
    }
}
