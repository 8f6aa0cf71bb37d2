/*
 * Tests the launcher's core helpers on folders from TestSite: merging servers into the client's
 * config.json, checking a client folder and reading its version, deleting stray .py sources, the
 * TCP probe's failure cases and the cleanup after a self-update. Each test makes its own site and
 * disposes of it at its end.
 */
using System.Text.Json.Nodes;
using Wot082.Launcher.Core;
using Wot082.Patching;

namespace Wot082.Tests;

public class CoreTests
{
    [Fact]
    public void EnsureServersCreatesAppendsAndKeepsOtherKeys()
    {
        using var site = new TestSite();
        var dir = site.Client();
        var path = Path.Combine(dir, "offhangar_user", "config.json");
        var home = new GameServer("Дом", "127.0.0.1:1");
        // The first call finds no file and reports Created. The second finds the address already
        // listed, so it writes nothing and reports None.
        Assert.Equal(WotClient.ConfigChange.Created, WotClient.EnsureServers(dir, [home]).Change);
        Assert.Equal(WotClient.ConfigChange.None, WotClient.EnsureServers(dir, [home]).Change);

        // This config has an extra key. Adding a second address must report Added, keep "login"
        // and leave the old entry first.
        File.WriteAllText(path, """{"login":"tanker","servers":[{"name":"Дом","address":"127.0.0.1:1"}]}""");
        Assert.Equal(WotClient.ConfigChange.Added, WotClient.EnsureServers(dir, [home, new("Второй", "127.0.0.1:2")]).Change);
        var config = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal("tanker", (string?)config["login"]);
        Assert.Equal(["127.0.0.1:1", "127.0.0.1:2"], config["servers"]!.AsArray().Select(s => (string?)s!["address"]));

        // A top-level JSON array is not an object, so the parse failure comes back as
        // InvalidDataException.
        File.WriteAllText(path, "[1, 2]");
        Assert.Throws<InvalidDataException>(() => WotClient.EnsureServers(dir, [home]));
    }

    [Fact]
    public void CheckGivesTheReasonAFolderIsNoClient()
    {
        using var site = new TestSite();
        var dir = site.Client();
        Assert.Null(WotClient.Check(dir));
        Assert.Equal("v.0.8.2 #stand-in", WotClient.ReadVersion(dir));
        // Starting from a subfolder, FindNear moves one level up to the client folder.
        Assert.Equal(dir, WotClient.FindNear(Directory.CreateDirectory(Path.Combine(dir, "launcher")).FullName));
        // Check tests the exe before version.xml, so deleting version.xml first and the exe second
        // brings up each reason in turn.
        File.Delete(Path.Combine(dir, "version.xml"));
        Assert.Contains("version.xml", WotClient.Check(dir));
        File.Delete(Path.Combine(dir, "WorldOfTanks.exe"));
        Assert.Contains("WorldOfTanks.exe", WotClient.Check(dir));
        Assert.NotNull(WotClient.Check(Path.Combine(dir, "missing")));
    }

    [Fact]
    public void RemoveShadowSourcesKeepsTheSourcesTheManifestLists()
    {
        using var site = new TestSite();
        var dir = site.Client();
        foreach (var name in new[] { "a.py", "a.pyc", "b.py", "b.pyc" }) File.WriteAllText(Path.Combine(dir, name), name);
        // b.py is listed, so it stays. c.pyc has no c.py on disk, and deleting that absent file
        // passes without error.
        var manifest = new Manifest { Files = [new() { Path = "a.pyc" }, new() { Path = "b.pyc" }, new() { Path = "b.py" }, new() { Path = "c.pyc" }] };
        WotClient.RemoveShadowSources(dir, manifest);
        Assert.False(File.Exists(Path.Combine(dir, "a.py")));
        Assert.True(File.Exists(Path.Combine(dir, "b.py")));
    }

    [Fact]
    public async Task ProbeIsDownForAClosedPortOrABadAddress()
    {
        // The FreePort port is expected to have no listener, so the connect fails. An address with
        // no colon fails the parse before any connect is tried.
        Assert.False(await ServerProbe.IsUpAsync($"127.0.0.1:{TestSite.FreePort()}"));
        Assert.False(await ServerProbe.IsUpAsync("127.0.0.1"));
    }

    [Fact]
    public async Task CleanupAfterUpdateDeletesTheOldExeOnly()
    {
        using var site = new TestSite();
        var old = Path.Combine(site.Root, "Wot082Launcher.exe.old");
        var other = Path.Combine(site.Root, "notes.txt");
        File.WriteAllText(old, "");
        File.WriteAllText(other, "");
        SelfUpdater.CleanupAfterUpdate(["--after-update", other]);
        SelfUpdater.CleanupAfterUpdate(["--headless", "start", "--after-update", old]);
        // Waits up to 50 × 100 ms = 5 s, so the deletion may finish after CleanupAfterUpdate
        // returns. Only the .old file named after --after-update must go.
        for (int i = 0; i < 50 && File.Exists(old); i++) await Task.Delay(100);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(other));
    }
}
