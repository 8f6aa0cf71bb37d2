using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wot082.Patching;

/// <summary>
/// Patch manifest listing files, each split into chunks; an instance returned from Parse or Load
/// has already passed Validate.
/// </summary>
public sealed class Manifest
{
    public const int FormatVersion = 1;

    /// <summary>
    /// Defaults to FormatVersion, so a manifest built in code passes the format check in Validate,
    /// while a parsed one keeps the number from its JSON.
    /// </summary>
    public int Format { get; set; } = FormatVersion;

    public int Build { get; set; }
    public int Protocol { get; set; }

    public DateTimeOffset Date { get; set; }
    public string Version { get; set; }
    public string Channel { get; set; } = "";
    public string Commit { get; set; }

    public List<ManifestFile> Files { get; set; } = [];

    public string? Launch { get; set; }

    /// <summary>
    /// Computed on each access by summing file sizes, and kept out of the serialized JSON.
    /// </summary>
    [JsonIgnore]
    public long TotalSize => Files.Sum(f => f.Size);

    public static Manifest Parse(string json)
    {
        // Deserialize returns null for a JSON literal null; that case is reported as
        // InvalidDataException like the other validation failures.
        var m = JsonSerializer.Deserialize(json, PatchingJson.Default.Manifest) ?? throw new InvalidDataException("пустой манифест");
        m.Validate();
        return m;
    }

    public static Manifest Load(string path) => Parse(File.ReadAllText(path));

    public string ToJson() => JsonSerializer.Serialize(this, PatchingJson.Default.Manifest);

    public void Save(string path) => AtomicFile.WriteAllText(path, ToJson());

    public void Validate()
    {
        if (Format != FormatVersion)
            throw new InvalidDataException($"формат манифеста {Format}, лаунчер знает {FormatVersion} — обновите лаунчер");
        // Duplicate detection ignores case, so "Bin/a.dll" and "bin/A.dll" count as the same path.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (!PathSafety.IsSafeRelative(f.Path))
                throw new InvalidDataException("недопустимый путь в манифесте: " + f.Path);
            if (!seen.Add(f.Path))
                throw new InvalidDataException("повтор пути в манифесте: " + f.Path);
            if (!Hashing.IsSha(f.Sha256))
                throw new InvalidDataException("плохой sha256 у " + f.Path);
            long sum = 0;
            foreach (var c in f.Chunks)
            {
                // Each chunk must be non-empty and at most FastCdc.MaxSize (4 MiB = 4194304 bytes)
                // before packing; Packed is only required to be positive.
                if (!Hashing.IsSha(c.Sha) || c.Size <= 0 || c.Size > FastCdc.MaxSize || c.Packed <= 0)
                    throw new InvalidDataException("плохой кусок у " + f.Path);
                sum += c.Size;
            }
            // Chunk sizes must add up exactly to the file size: chunks of 3 and 5 bytes validate
            // only for Size 8, and a file with no chunks validates only with Size 0.
            if (sum != f.Size)
                throw new InvalidDataException("куски " + f.Path + " не складываются в размер файла");
        }
        // Launch is optional; only a non-null value gets the same relative-path check as file
        // entries.
        if (Launch != null && !PathSafety.IsSafeRelative(Launch))
            throw new InvalidDataException("недопустимый путь запуска: " + Launch);
    }
}
