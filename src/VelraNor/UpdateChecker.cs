/*
 * Downloads the deployment manifest, reads the version attribute of its root's assemblyIdentity
 * element, and compares it with the running assembly's version.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace VelraNor
{
    public static class UpdateChecker
    {
        private const string ManifestUrl = "https://updates.example/app/VelraNor.application";
        private static readonly XNamespace AssemblyNamespace = "urn:schemas-microsoft-com:asm.v1";

        public static async Task<bool> IsUpdateAvailableAsync()
        {
            // A timeout, network failure or malformed XML throws to the caller instead of
            // returning false.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var content = await client.GetStringAsync(ManifestUrl);
            var doc = XDocument.Parse(content);
            var versionStr = doc.Root?
                .Element(AssemblyNamespace + "assemblyIdentity")?
                .Attribute("version")?.Value;
            // A missing or unparsable version reports no update.
            if (versionStr == null || !Version.TryParse(versionStr, out var remote))
                return false;
            var localVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Version comparison is numeric per component, so 1.10 is newer than 1.9.
            return remote > localVersion;
        }
    }
}
