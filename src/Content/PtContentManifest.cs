/*
 * Accepts a signature file as exactly 64 bytes, given either raw or as base64 text. Anything else
 * yields null.
 */
using System;
using System.Text;
using FenvaDex.ClientKit.Data;

namespace FenvaDex.ClientKit.Content
{
    /// <summary>
    /// Chữ ký tệp: đúng 64 byte nguyên bản, hoặc base64 của 64 byte (khoảng trắng hai đầu được bỏ qua).
    /// </summary>
    internal static class PtContentManifest
    {
        public static byte[] ParseSignature(byte[] file)
        {
            if (file == null) { return null; }
            // A 64-byte file with any byte outside the base64 alphabet, CR, LF and space is taken
            // as raw. Otherwise the ASCII text is trimmed and decoded, and the result must be
            // exactly 64 bytes; for example, 88 base64 characters with padding decode to 64.
            if (file.Length == 64 && !LooksLikeBase64(file)) { return (byte[])file.Clone(); }
            try
            {
                byte[] raw = Convert.FromBase64String(Encoding.ASCII.GetString(file).Trim());
                return raw.Length == 64 ? raw : null;
            }
            catch (FormatException)
            {
                return file.Length == 64 ? (byte[])file.Clone() : null;
            }
        }

        private static bool LooksLikeBase64(byte[] b)
        {
            foreach (byte c in b)
            {
                if (c >= 0x41 && c <= 0x5A) { continue; }
                if (c >= 0x61 && c <= 0x7A) { continue; }
                if (c >= 0x30 && c <= 0x39) { continue; }
                if (c == 0x2B || c == 0x2F || c == 0x3D || c == 0x0D || c == 0x0A || c == 0x20) { continue; }
                return false;
            }
            return true;
        }
    }
}
