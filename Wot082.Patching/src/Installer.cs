using System.Diagnostics;
using System.IO.Compression;

namespace Wot082.Patching;

public enum InstallPhase { Validate, Download, Rebuild, Commit, Verify, Done }

/// <summary>A progress report: bytes done of the phase's total; the download adds speed and time left.</summary>
public readonly record struct InstallProgress(InstallPhase Phase, long Done, long Total, long BytesPerSecond = 0, TimeSpan? Eta = null)
{
    public double Fraction => Total > 0 ? Math.Min(1, (double)Done / Total) : 1;
}

/// <summary>
/// Brings a folder to a manifest from the store: only the chunks that neither the state folder,
/// nor the current local files, nor the seed files hold are downloaded; each changed file is
/// rebuilt in staging, checked, and then committed through a journal (pending.json), so a run
/// killed mid-commit is finished by the next one.
/// </summary>
public sealed class Installer
{
    public sealed class Options
    {
        /// <summary>Local files split for chunks before anything is downloaded.</summary>
        public IReadOnlyList<string> SeedFiles { get; set; } = [];
        public bool ClearQuarantine { get; set; }
    }

    /// <summary>The files to rebuild and those whose executable bit alone is wrong.</summary>
    public sealed record Plan(Manifest Remote, List<ManifestFile> Changed, List<ManifestFile> FixMode, bool UpToDate);

    private const UnixFileMode ExecBits = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    private readonly HttpClient _http;
    private readonly Uri _store;
    private readonly Options _options;

    public Installer(HttpClient http, Uri store, string installDir, Options? options = null)
    {
        _http = http;
        _store = store;
        _options = options ?? new Options();
        InstallDir = Path.GetFullPath(installDir);
        StateDir = Path.Combine(InstallDir, ".wot082");
        try { Installed = File.Exists(InstalledPath) ? Manifest.Load(InstalledPath) : null; }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException) { } // unreadable: as if nothing were installed
    }

    public string InstallDir { get; }
    public string StateDir { get; }

    /// <summary>The manifest last committed here, or null.</summary>
    public Manifest? Installed { get; private set; }

    private string InstalledPath => Path.Combine(StateDir, "installed.json");
    private string PendingPath => Path.Combine(StateDir, "pending.json");
    private string ChunkDir => Path.Combine(StateDir, "chunks");
    private string StagingDir => Path.Combine(StateDir, "staging");

    public async Task<Manifest> FetchManifestAsync(string channel, CancellationToken ct)
        => Manifest.Parse(await _http.GetStringAsync(new Uri(_store, channel + "/manifest.json"), ct).ConfigureAwait(false));

    /// <summary>Shallow: a file is unchanged when installed.json lists it with the same hash and it
    /// has that size. Deep: every file on disk is hashed.</summary>
    public Task<Plan> PlanAsync(Manifest remote, bool deep, IProgress<InstallProgress>? progress, CancellationToken ct) => Task.Run(() =>
    {
        var installed = (Installed?.Files ?? []).ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase);
        List<ManifestFile> changed = [], fixMode = [];
        long done = 0;
        foreach (var f in remote.Files)
        {
            ct.ThrowIfCancellationRequested();
            var local = new FileInfo(PathSafety.ToLocal(InstallDir, f.Path));
            bool same = local.Exists && local.Length == f.Size
                && (deep ? Hashing.FileSha256(local.FullName) == f.Sha256 : installed.GetValueOrDefault(f.Path) == f.Sha256);
            if (deep) progress?.Report(new(InstallPhase.Validate, done += f.Size, remote.TotalSize));
            if (!same) changed.Add(f);
            else if (!OperatingSystem.IsWindows() && (local.UnixFileMode & UnixFileMode.UserExecute) != 0 != f.Exec) fixMode.Add(f);
        }
        return new Plan(remote, changed, fixMode, changed.Count == 0 && fixMode.Count == 0 && Installed?.Build == remote.Build);
    }, ct);

    /// <summary>A shallow plan, then the update.</summary>
    public async Task UpdateAsync(Manifest remote, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
        => await UpdateAsync(await PlanAsync(remote, false, progress, ct).ConfigureAwait(false), progress, ct).ConfigureAwait(false);

    public async Task UpdateAsync(Plan plan, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var needed = plan.Changed.SelectMany(f => f.Chunks).DistinctBy(c => c.Sha)
            .Where(c => !File.Exists(ChunkPath(c.Sha))).ToDictionary(c => c.Sha);
        if (needed.Count > 0)
            await Task.Run(() => TakeLocalChunks(plan, needed, ct), ct).ConfigureAwait(false);
        await DownloadAsync(needed.Values.ToList(), progress, ct).ConfigureAwait(false);
        await Task.Run(() => Rebuild(plan.Changed, progress, ct), ct).ConfigureAwait(false);
        progress?.Report(new(InstallPhase.Commit, 0, plan.Changed.Sum(f => f.Size)));
        plan.Remote.Save(PendingPath);
        Commit(plan.Remote);
        progress?.Report(new(InstallPhase.Done, 1, 1));
    }

    /// <summary>Finishes a commit that a killed run left in pending.json; otherwise does nothing.</summary>
    public void RecoverPending()
    {
        if (File.Exists(PendingPath))
            Commit(Manifest.Load(PendingPath));
    }

    private string ChunkPath(string sha) => Path.Combine(ChunkDir, sha);

    /// <summary>Splits the current copies of the changed files and the seed files, keeping every
    /// chunk that is needed; what they hold is not downloaded.</summary>
    private void TakeLocalChunks(Plan plan, Dictionary<string, ManifestChunk> needed, CancellationToken ct)
    {
        var sources = plan.Changed.Select(f => PathSafety.ToLocal(InstallDir, f.Path)).Concat(_options.SeedFiles);
        foreach (var source in sources.Where(File.Exists))
        {
            ct.ThrowIfCancellationRequested();
            FastCdc.SplitFile(source, out _, (piece, data) =>
            {
                if (needed.Remove(piece.Sha))
                    AtomicFile.WriteAllBytes(ChunkPath(piece.Sha), data.ToArray());
            });
            if (needed.Count == 0) return;
        }
    }

    /// <summary>Downloads, unpacks and checks each chunk into the state folder; chunks already
    /// fetched stay there when cancelled, so the next run goes on from them.</summary>
    private async Task DownloadAsync(List<ManifestChunk> chunks, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        long total = chunks.Sum(c => c.Packed), done = 0;
        var clock = Stopwatch.StartNew();
        await Parallel.ForEachAsync(chunks, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (c, token) =>
        {
            var packed = await _http.GetByteArrayAsync(new Uri(_store, "chunks/" + c.Sha), token).ConfigureAwait(false);
            var data = new byte[c.Size];
            if (!BrotliDecoder.TryDecompress(packed, data, out int written) || written != c.Size || Hashing.Sha256Hex(data) != c.Sha)
                throw new InvalidDataException("повреждённый кусок " + c.Sha);
            AtomicFile.WriteAllBytes(ChunkPath(c.Sha), data);
            lock (clock)
            {
                done += c.Packed;
                long speed = (long)(done / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
                progress?.Report(new(InstallPhase.Download, done, total, speed, TimeSpan.FromSeconds((total - done) / (double)Math.Max(speed, 1))));
            }
        }).ConfigureAwait(false);
    }

    /// <summary>Writes each changed file into staging from its chunks, then checks its hash.</summary>
    private void Rebuild(List<ManifestFile> files, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // A file left in staging by an earlier run that failed would otherwise be committed too.
        if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true);
        long total = files.Sum(f => f.Size), done = 0;
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var staged = PathSafety.ToLocal(StagingDir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            using (var output = File.Create(staged))
                foreach (var c in f.Chunks)
                    output.Write(File.ReadAllBytes(ChunkPath(c.Sha)));
            progress?.Report(new(InstallPhase.Rebuild, done += f.Size, total));
        }
        done = 0;
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            if (Hashing.FileSha256(PathSafety.ToLocal(StagingDir, f.Path)) != f.Sha256)
                throw new InvalidDataException("файл собран неверно: " + f.Path);
            progress?.Report(new(InstallPhase.Verify, done += f.Size, total));
        }
    }

    /// <summary>Moves the staged files into place, deletes the files the old manifest had and the
    /// new one lacks, sets the executable bits and records the manifest. Every step can run again,
    /// so an interrupted commit is finished from pending.json.</summary>
    private void Commit(Manifest m)
    {
        foreach (var f in m.Files)
        {
            var staged = PathSafety.ToLocal(StagingDir, f.Path);
            if (!File.Exists(staged)) continue;
            var target = PathSafety.ToLocal(InstallDir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(staged, target, overwrite: true);
        }
        var kept = m.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var old in Installed?.Files ?? [])
            if (!kept.Contains(old.Path) && PathSafety.ToLocal(InstallDir, old.Path) is var gone && File.Exists(gone))
                File.Delete(gone);
        if (!OperatingSystem.IsWindows())
            foreach (var f in m.Files)
            {
                var path = PathSafety.ToLocal(InstallDir, f.Path);
                var mode = File.GetUnixFileMode(path);
                File.SetUnixFileMode(path, f.Exec ? mode | ExecBits : mode & ~ExecBits);
            }
        m.Save(InstalledPath);
        Installed = m;
        File.Delete(PendingPath);
        foreach (var dir in new[] { StagingDir, ChunkDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}
