/*
 * Runs Installer end to end against a TestSite store: a first install, a delta update, a deep
 * check, a cancelled download, a recovered commit and a corrupt chunk. Build1 holds a 6 MiB file,
 * a shell script and a small file. Build2 changes only the last 100 bytes of the large file and
 * drops the small file. Several tests delete chunks from the store after publishing, which proves
 * that the installer took those chunks from local copies.
 */
using Wot082.Patching;

namespace Wot082.Tests;

public class InstallerTests
{
    private static readonly byte[] Big = TestSite.Bytes(6 << 20, 10);
    private static readonly (string, byte[])[] Build1 = [("res/big.bin", Big), ("bin/run.sh", "#!/bin/sh\n"u8.ToArray()), ("old.txt", [1, 2, 3])];

    private static (string, byte[])[] Build2()
    {
        var big = (byte[])Big.Clone();
        // Only the tail differs, so with content-defined chunks the leading chunks of big.bin stay
        // the same as in build 1.
        big.AsSpan(Big.Length - 100).Fill(7);
        return [("res/big.bin", big), ("bin/run.sh", "#!/bin/sh\n"u8.ToArray())];
    }

    /// <summary>
    /// Installs Build1 as build 1 into Root/game and returns the installer that did it, so its
    /// Installed is build 1.
    /// </summary>
    private static Installer Installed(TestSite site, out string dir)
    {
        dir = Path.Combine(site.Root, "game");
        var installer = new Installer(site.Http, site.Store, dir);
        installer.UpdateAsync(site.Publish(1, 1, Build1)).GetAwaiter().GetResult();
        return installer;
    }

    [Fact]
    public async Task InstallsIntoAnEmptyFolderAndRecordsTheBuild()
    {
        using var site = new TestSite();
        var installer = Installed(site, out var dir);
        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(dir, "res", "big.bin")));
        Assert.Equal(1, new Installer(site.Http, site.Store, dir).Installed?.Build);
        // A finished commit deletes the chunk folder.
        Assert.False(Directory.Exists(Path.Combine(installer.StateDir, "chunks")));
        // A deep plan against the manifest just installed hashes every file and must find nothing
        // left to do.
        var plan = await installer.PlanAsync(installer.Installed!, deep: true, null, default);
        Assert.True(plan.UpToDate);
    }

    [Fact]
    public async Task UpdateTakesUnchangedChunksFromTheLocalFilesAndDeletesDroppedOnes()
    {
        using var site = new TestSite();
        var installer = Installed(site, out var dir);
        var before = installer.Installed!.Files.SelectMany(f => f.Chunks).Select(c => c.Sha).ToHashSet();
        var remote = site.Publish(2, 1, Build2());
        // With every build-1 chunk gone from the store, only the new tail chunks can be
        // downloaded. The update therefore succeeds only if the other chunks are cut from the
        // local big.bin.
        foreach (var sha in before) File.Delete(site.ChunkOnStore(sha));

        var plan = await installer.PlanAsync(remote, deep: false, null, default);
        Assert.Equal(["res/big.bin"], plan.Changed.Select(f => f.Path));
        var commit = new List<InstallProgress>();
        await installer.UpdateAsync(plan, new Callback<InstallProgress>(p => { if (p.Phase == InstallPhase.Commit) commit.Add(p); }), default);
        // The commit report's total is the summed size of the changed files, and here that is
        // big.bin alone.
        Assert.Equal(Big.Length, Assert.Single(commit).Total);
        Assert.Equal(Build2()[0].Item2, File.ReadAllBytes(Path.Combine(dir, "res", "big.bin")));
        // old.txt is missing from build 2, so Commit deletes it.
        Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
        Assert.Equal(2, installer.Installed?.Build);
    }

    [Fact]
    public async Task DeepPlanFindsDamageThatTheShallowOneTrusts()
    {
        using var site = new TestSite();
        var installer = Installed(site, out var dir);
        var path = Path.Combine(dir, "res", "big.bin");
        var date = File.GetLastWriteTimeUtc(path);
        // Overwrites 100 bytes at offset 4096, keeping the size, and restores the write time. The
        // shallow plan compares only the size and the recorded hash, so it still reports up to
        // date, while the deep plan hashes the file and finds the damage.
        using (var f = File.OpenWrite(path)) { f.Position = 4096; f.Write(new byte[100]); }
        File.SetLastWriteTimeUtc(path, date);

        Assert.True((await installer.PlanAsync(installer.Installed!, false, null, default)).UpToDate);
        var deep = await installer.PlanAsync(installer.Installed!, true, null, default);
        Assert.Equal(["res/big.bin"], deep.Changed.Select(f => f.Path));
        await installer.UpdateAsync(deep, null, default);
        Assert.Equal(Big, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CancelledUpdateKeepsItsChunksForTheNextRun()
    {
        using var site = new TestSite();
        var dir = Path.Combine(site.Root, "game");
        var remote = site.Publish(1, 1, Build1);
        using var cts = new CancellationTokenSource();
        var installer = new Installer(site.Http, site.Store, dir);
        // DownloadAsync reports only after a chunk is written to the state folder, so cancelling
        // on the first report leaves at least one chunk there.
        var cancelOnFirstChunk = new Callback<InstallProgress>(p => { if (p.Phase == InstallPhase.Download) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.UpdateAsync(remote, cancelOnFirstChunk, cts.Token));

        var kept = Directory.GetFiles(Path.Combine(installer.StateDir, "chunks")).Select(Path.GetFileName).ToList();
        Assert.NotEmpty(kept);
        // With the kept chunks gone from the store, the second run can finish only by using its
        // local copies.
        foreach (var sha in kept) File.Delete(site.ChunkOnStore(sha!));
        await installer.UpdateAsync(remote);
        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(dir, "res", "big.bin")));
    }

    [Fact]
    public void RecoverPendingFinishesAnInterruptedCommit()
    {
        using var site = new TestSite();
        var installer = Installed(site, out var dir);
        // There is no pending.json, so nothing changes.
        installer.RecoverPending();
        Assert.Equal(1, installer.Installed?.Build);

        var remote = site.Publish(2, 1, Build2());
        var staged = Path.Combine(installer.StateDir, "staging", "res", "big.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        File.WriteAllBytes(staged, Build2()[0].Item2);
        // Imitates a run killed during its commit: the new big.bin sits in staging and build 2's
        // manifest sits in pending.json, as UpdateAsync leaves them just before Commit.
        remote.Save(Path.Combine(installer.StateDir, "pending.json"));

        // A new Installer reads installed.json for build 1. Commit needs that list to know that
        // old.txt must be deleted.
        var next = new Installer(site.Http, site.Store, dir);
        next.RecoverPending();
        Assert.Equal(2, next.Installed?.Build);
        Assert.Equal(Build2()[0].Item2, File.ReadAllBytes(Path.Combine(dir, "res", "big.bin")));
        Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
        Assert.False(File.Exists(Path.Combine(installer.StateDir, "pending.json")));
        // run.sh was not staged, but Commit sets the executable bits on every manifest file.
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(Path.Combine(dir, "bin", "run.sh")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task CorruptChunkFailsAndLeavesTheInstalledFiles()
    {
        using var site = new TestSite();
        var installer = Installed(site, out var dir);
        var remote = site.Publish(2, 1, Build2());
        // Replaces the last chunk of the manifest's last file with other bytes. Unpacking it, or
        // its size or hash check, fails in DownloadAsync before Rebuild or Commit touch the
        // install folder.
        File.WriteAllBytes(site.ChunkOnStore(remote.Files[^1].Chunks[^1].Sha), TestSite.Bytes(5000, 3));

        await Assert.ThrowsAsync<InvalidDataException>(() => installer.UpdateAsync(remote));
        // Nothing was committed, so the old file and build 1 remain.
        Assert.Equal(Big, File.ReadAllBytes(Path.Combine(dir, "res", "big.bin")));
        Assert.Equal(1, installer.Installed?.Build);
    }
}
