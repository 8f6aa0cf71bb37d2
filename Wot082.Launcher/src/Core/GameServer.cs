namespace Wot082.Launcher.Core;

/// <summary>A game server as the site lists it: its name and "host:port".</summary>
public sealed record GameServer(string Name, string Address);
