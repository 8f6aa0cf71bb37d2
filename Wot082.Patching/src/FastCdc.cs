/*
 * Splits a byte stream into content-defined pieces of 256 KiB to 4 MiB and hashes each piece and
 * the whole stream in one read pass. Split fills a sliding 8 MiB buffer and repeatedly asks Cut
 * for the next boundary. It records each piece's offset, length and SHA-256 hex, and optionally
 * passes the piece bytes to a callback. SplitFile opens a path and delegates to Split.
 */
using System.Security.Cryptography;

namespace Wot082.Patching;

/// <summary>
/// Content-defined chunking (Gear/FastCDC): 256 KiB…4 MiB pieces
/// with a Gear hash; pieces are identified by SHA-256. A single data pass computes per-chunk offset/
/// size/SHA and the whole-file SHA.
/// </summary>
public static class FastCdc
{
    public const int MinSize = 256 * 1024;
    public const int AvgSize = 1024 * 1024;
    public const int MaxSize = 4 * 1024 * 1024;
    private const ulong MaskS = 0xFFFFFC0000000000UL; // bias toward larger chunks
    private const ulong MaskL = 0xFFFFC00000000000UL; // less strict

    /// <summary>
    /// Built once per process from a fixed seed, so every run gets the same 256 constants and the
    /// same data always yields the same cut points.
    /// </summary>
    private static readonly ulong[] Gear = BuildGear();

    private static ulong[] BuildGear()
    {
        var g = new ulong[256];
        // splitmix64 producing 64-bit Gear constants
        ulong seed = 0x564F542D43444331UL;
        for (int i = 0; i < 256; i++)
        {
            seed += 0x9E3779B97F4A7C15UL;
            ulong z = seed;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            g[i] = z ^ (z >> 31);
        }
        return g;
    }

    /// <summary>Cut point in data. Length of the first piece, up to min(len, MaxSize).</summary>
    public static int Cut(ReadOnlySpan<byte> data)
    {
        int n = data.Length;
        if (n <= MinSize)
            return n;
        // Example: a 3 MiB span is scanned with MaskS from 256 KiB up to 1 MiB, then with MaskL up
        // to 3 MiB; with no match the cut is 3 MiB.
        int limit = Math.Min(n, MaxSize);
        int strictLimit = Math.Min(AvgSize, limit);
        ulong h = 0;
        // The hash starts at MinSize, so the first 256 KiB never influence the cut. Each shift
        // drops older bytes, so only roughly the last 64 bytes matter.
        int i = MinSize;
        var gear = Gear;
        for (; i < strictLimit; i++) // stricter mask
        {
            h = (h << 1) + gear[data[i]];
            if ((h & MaskS) == 0)
                return i + 1;
        }
        for (; i < limit; i++) // less strict mask
        {
            h = (h << 1) + gear[data[i]];
            if ((h & MaskL) == 0)
                return i + 1;
        }
        return limit;
    }

    public readonly record struct Piece(long Offset, int Length, string Sha);

    /// <summary>Разбивает поток на куски; хеширует SHA-256 каждый кусок и весь файл.</summary>
    public static List<Piece> Split(Stream stream, out string fileSha, Action<Piece, ReadOnlySpan<byte>>? onChunk = null)
    {
        var pieces = new List<Piece>();
        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[8 << 20];
        int filled = 0, consumed = 0;
        long globalOffset = 0;
        bool eof = false;
        while (true)
        {
            // Refill only when fewer than MaxSize bytes are left unconsumed. Before end of stream,
            // Cut therefore always sees a full maximal window.
            if (!eof && filled - consumed < MaxSize)
            {
                if (consumed > 0)
                {
                    // Unconsumed bytes are moved to the front so the refill loop can fill the
                    // buffer up to its 8 MiB length.
                    Buffer.BlockCopy(buf, consumed, buf, 0, filled - consumed);
                    filled -= consumed;
                    consumed = 0;
                }
                while (filled < buf.Length)
                {
                    int r = stream.Read(buf, filled, buf.Length - filled);
                    if (r == 0) { eof = true; break; }
                    // Bytes are hashed as they are read, so the file hash covers the stream in
                    // order, independent of the chunking.
                    fileHash.AppendData(buf, filled, r);
                    filled += r;
                }
            }
            int avail = filled - consumed;
            // An empty stream yields no pieces and the SHA-256 of empty input.
            if (avail == 0) break;
            var span = new ReadOnlySpan<byte>(buf, consumed, avail);
            int cut = Cut(eof ? span : span[..Math.Min(avail, MaxSize)]);
            // This span aliases the shared buffer, which later compaction and reads overwrite. An
            // onChunk callback must copy any bytes it keeps.
            var chunk = span[..cut];
            var piece = new Piece(globalOffset, cut, Hashing.Sha256Hex(chunk));
            pieces.Add(piece);
            onChunk?.Invoke(piece, chunk);
            globalOffset += cut;
            consumed += cut;
        }
        fileSha = Convert.ToHexStringLower(fileHash.GetHashAndReset());
        return pieces;
    }

    public static List<Piece> SplitFile(string path, out string fileSha, Action<Piece, ReadOnlySpan<byte>>? onChunk = null)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        return Split(fs, out fileSha, onChunk);
    }
}
