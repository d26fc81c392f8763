namespace ZentaLix;

/// <summary>
/// The update server's manifest.json (camelCase JSON): the current payload release, the
/// update broadcast stamp and the current launcher release.
/// </summary>
internal sealed class PayloadManifest
{
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    /// <summary>Payload zip, relative to the update server's base URL.</summary>
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>Update broadcast stamp; zero or less means no broadcast.</summary>
    public long ForceRestartAt { get; set; }
    /// <summary>Null when the manifest names no launcher release.</summary>
    public string? LauncherVersion { get; set; }
    public string LauncherUrl { get; set; } = "";
    public string LauncherSha256 { get; set; } = "";
}
