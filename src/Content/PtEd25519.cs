/*
 * Verifies an Ed25519 signature (RFC 8032, pure mode) over the exact message bytes, through
 * BouncyCastle. Check calls it once for each trusted key, so a wrong length or a null argument
 * yields false instead of throwing.
 */
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace FenvaDex.ClientKit.Content
{
    /// <summary>Kiểm chữ ký Ed25519: chữ ký 64 byte, khoá công khai 32 byte.</summary>
    internal static class PtEd25519
    {
        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            if (signature == null || message == null || publicKey == null) { return false; }
            if (signature.Length != Ed25519.SignatureSize || publicKey.Length != Ed25519.PublicKeySize) { return false; }
            return Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }
}
