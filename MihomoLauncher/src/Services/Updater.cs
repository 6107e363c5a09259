/*
 * Data types for update checks: UpdateCheckResult holds the remote manifest, the local and remote
 * versions of the app, Mihomo and the geo database, one update flag per component and a Mihomo zip
 * URL, while MihomoSource pairs a Mihomo version with its zip URL.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    public class UpdateCheckResult
    {
        public UpdateManifest Remote    { get; set; }
        public bool    AppUpdate     { get; set; }
        public bool    MihomoUpdate  { get; set; }
        public bool    GeoUpdate     { get; set; }

        public string LocalApp       { get; set; }
        public string LocalMihomo    { get; set; }
        public string RemoteApp      { get; set; }
        public string RemoteMihomo   { get; set; }
        public string LocalGeo       { get; set; }
        public string RemoteGeo      { get; set; }

        public string MihomoZipUrl      { get; set; }

        /// <summary>
        /// True when any of the three flags is set, so a geo-only update still counts.
        /// </summary>
        public bool Any => AppUpdate || MihomoUpdate || GeoUpdate;
    }

    public class MihomoSource
    {
        public string Version { get; set; }  // "v1.19.25"
        public string ZipUrl  { get; set; }
        /// <summary>
        /// When Version is empty or whitespace, the fixed text "(torvelio)" is shown instead.
        /// </summary>
        public string Label   => string.IsNullOrWhiteSpace(Version) ? "(torvelio)" : Version;
    }
}
