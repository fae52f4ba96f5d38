/*
 * Release metadata read from JSON and validated by Parse before anything uses it. Parse throws
 * FormatException unless the data has a three-part version and an installer URL accepted by
 * UrlPolicy.IsInstaller. It also requires a 64-character lowercase hex digest, a size between 1
 * KiB and 50 MiB, optional version history and notes within limits, and an optional minimum no
 * newer than the release. VersionsBehind and IsRequired then compare the release with the
 * installed version. Matches checks downloaded bytes against the digest.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DrariTia
{
    internal sealed class ReleaseInfo
    {
        /// <summary>
        /// JavaScriptSerializer fills these settable properties by name from the JSON object.
        /// </summary>
        public string versionName { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
        public string minimumSupportedVersion { get; set; }
        public string[] publishedVersions { get; set; }
        public string[] releaseNotes { get; set; }

        /// <summary>
        /// Version.Parse throws on invalid text, so this property is only dependable after Parse
        /// has checked versionName.
        /// </summary>
        public Version Version => Version.Parse(versionName);
        private static bool ValidVersion(string value)
        {
            // The pattern allows exactly three numeric parts, which matches the three-part
            // Installed version used in comparisons. TryParse additionally rejects parts too large
            // for an int, such as "99999999999.0.0".
            return value != null && Regex.IsMatch(value, @"^\d+\.\d+\.\d+$") && Version.TryParse(value, out _);
        }

        public static ReleaseInfo Parse(string json)
        {
            // Oversized input is rejected before deserializing. MaxJsonLength enforces the same 16
            // KiB cap inside the serializer.
            if (json == null || json.Length > 16 * 1024) throw new FormatException("Métadonnées invalides.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
            var release = serializer.Deserialize<ReleaseInfo>(json);
            if (release == null || !ValidVersion(release.versionName)
                || !UrlPolicy.IsInstaller(release.url, release.versionName)
                || release.sha256 == null || !Regex.IsMatch(release.sha256, @"^[a-f0-9]{64}$")
                || release.bytes < 1024 || release.bytes > 50L * 1024 * 1024)
            {
                throw new FormatException("Métadonnées de mise à jour invalides.");
            }
            if (release.minimumSupportedVersion != null)
            {
                if (!ValidVersion(release.minimumSupportedVersion) || Version.Parse(release.minimumSupportedVersion) > release.Version)
                    throw new FormatException("Version minimale invalide.");
            }
            if (release.publishedVersions != null)
            {
                // The history must be non-empty, hold at most 1000 entries, and contain only
                // valid, distinct versions.
                if (release.publishedVersions.Length == 0 || release.publishedVersions.Length > 1000
                    || release.publishedVersions.Any(v => !ValidVersion(v)) || release.publishedVersions.Distinct().Count() != release.publishedVersions.Length)
                    throw new FormatException("Historique de versions invalide.");
                Version previous = null;
                foreach (var raw in release.publishedVersions)
                {
                    var current = Version.Parse(raw);
                    // The history must be strictly ascending, never exceed the release version,
                    // and end exactly at it. With versionName "1.2.0", ["1.0.0","1.1.0","1.2.0"]
                    // passes, while a list ending at "1.1.0" fails the completeness check below.
                    if (previous != null && current <= previous) throw new FormatException("Ordre de versions invalide.");
                    if (current > release.Version) throw new FormatException("Ordre de versions invalide.");
                    previous = current;
                }
                if (previous != release.Version) throw new FormatException("Historique incomplet.");
            }
            // At most six notes are allowed, each non-null and no longer than 220 characters.
            if (release.releaseNotes != null && (release.releaseNotes.Length > 6 || release.releaseNotes.Any(note => note == null || note.Length > 220)))
                throw new FormatException("Notes de version invalides.");
            return release;
        }

        public int VersionsBehind(Version installed)
        {
            // Counts published versions newer than the installed one. With installed 1.0.0 and
            // history 1.0.0 through 1.4.0, the result is 4.
            return publishedVersions == null ? 0 : publishedVersions.Count(v => Version.Parse(v) > installed);
        }

        public bool IsRequired(Version installed)
        {
            // An update is mandatory when the installed version is four or more releases behind,
            // or older than the declared minimum.
            return VersionsBehind(installed) >= 4 || (minimumSupportedVersion != null && installed < Version.Parse(minimumSupportedVersion));
        }

        public static bool Matches(byte[] bytes, string expected)
        {
            using (var sha = SHA256.Create())
            {
                // BitConverter yields pairs like "AB-CD". Removing the dashes and lowercasing
                // gives the same form as the lowercase-only digest that Parse accepts, so an
                // ordinal comparison works.
                var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                return string.Equals(hash, expected, StringComparison.Ordinal);
            }
        }
    }
}
