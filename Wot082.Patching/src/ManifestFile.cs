namespace Wot082.Patching;

/// <summary>One file of a manifest: a relative "/" path, its size and SHA-256, and the chunks it is
/// rebuilt from, in order.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";

    /// <summary>The Unix executable bit (ignored on Windows).</summary>
    public bool Exec { get; set; }

    public List<ManifestChunk> Chunks { get; set; } = [];
}

/// <summary>A content-defined piece of a file: its SHA-256 and size unpacked, and the size of its
/// Brotli-packed copy on the store (game/chunks/SHA).</summary>
public sealed class ManifestChunk
{
    public string Sha { get; set; } = "";
    public int Size { get; set; }
    public long Packed { get; set; }
}
