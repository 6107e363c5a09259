namespace MihomoLauncher.Models
{
    /// <summary>
    /// Манифест обновления лаунчера (manifest.json), см. VersionInfo.ParseManifest.
    /// </summary>
    public class UpdateManifest
    {
        public string AppVersion { get; set; } = "";
    }
}
