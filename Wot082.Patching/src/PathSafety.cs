namespace Wot082.Patching;

/// <summary>Manifest paths come from the network: only plain relative paths inside the install
/// folder are accepted.</summary>
public static class PathSafety
{
    /// <summary>True only for "a/b/c": "/"-separated, non-empty segments, none "." or "..", not
    /// rooted, no drive, no backslash or colon.</summary>
    public static bool IsSafeRelative(string? path)
        => !string.IsNullOrEmpty(path)
           && path.IndexOfAny(['\\', ':', '\0']) < 0
           && path.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

    /// <summary>The local path of manifest path <paramref name="rel"/> under <paramref name="root"/>.</summary>
    public static string ToLocal(string root, string rel)
    {
        if (!IsSafeRelative(rel))
            throw new InvalidDataException("недопустимый путь: " + rel);
        return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
    }
}
