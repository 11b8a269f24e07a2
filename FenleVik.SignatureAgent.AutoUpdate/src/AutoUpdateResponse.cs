using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AutoUpdateResponse
    {
        [JsonProperty("forceDowngrade")]
        [JsonConverter(typeof(BooleanConverter))]
        public bool ForceDowngrade { get; set; }

        /// <summary>
        /// Gets or sets the latest version.
        /// </summary>
        /// <value>The latest version.</value>
        [JsonProperty("latestVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version LatestVersion { get; set; }

        /// <summary>
        /// Gets a value indicating whether an update is available.
        /// </summary>
        /// <value><c>true</c> if an update is available; otherwise, <c>false</c>.</value>
        public bool IsUpdateAvailable => LatestVersion > AppInformation.Version;

        /// <summary>
        /// Gets a value indicating whether a downgrade is required.
        /// </summary>
        /// <value><c>true</c> if a downgrade is required; otherwise, <c>false</c>.</value>
        public bool IsDowngradeRequired => ForceDowngrade && AppInformation.Version > LatestVersion;

        /// <summary>
        /// Gets or sets the download URL.
        /// </summary>
        /// <value>The download URL.</value>
        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Gets or sets the SHA-1 hash of the downloadable file.
        /// </summary>
        /// <value>SHA-1 hash of the downloadable file.</value>
        [JsonProperty("sha1Hash")]
        public string Hash { get; set; }
    }
}
