/*
 * Hashes a span or a whole file with SHA-256 and returns lowercase hex.
 */
using System.Security.Cryptography;

namespace Wot082.Patching;

public static class Hashing
{
    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        Span<byte> h = stackalloc byte[32];
        SHA256.HashData(data, h);
        return Convert.ToHexStringLower(h);
    }

    public static string FileSha256(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }

    /// <summary>
    /// Accepts only 64 lowercase hex digits, the form the hashing methods here produce, so
    /// uppercase input is rejected.
    /// </summary>
    public static bool IsSha(string s) => s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
}
