// Stand-in for the AutoUpdater.NET package, which NuGet does not serve. It holds only what the
// program calls: Start reads the update feed, an XML item with version, url and changelog
// elements, compares its version with the running program's, and raises CheckForUpdateEvent with
// what it found. A feed that can't be read or parsed makes Start throw.
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }

        /// <summary>
        /// The version that the feed offers.
        /// </summary>
        public string CurrentVersion { get; set; }

        public string DownloadURL { get; set; }

        public string ChangelogURL { get; set; }
    }

    public static class AutoUpdater
    {
        public static event Action<UpdateInfoEventArgs> CheckForUpdateEvent;

        public static void Start(string appCast)
        {
            using var client = new HttpClient();
            var feed = XDocument.Parse(client.GetStringAsync(appCast).GetAwaiter().GetResult());
            var item = feed.Descendants("item").First();
            var version = (string)item.Element("version");

            var args = new UpdateInfoEventArgs
            {
                CurrentVersion = version,
                DownloadURL = (string)item.Element("url"),
                ChangelogURL = (string)item.Element("changelog"),
                IsUpdateAvailable = Version.Parse(version) > Assembly.GetEntryAssembly().GetName().Version
            };

            CheckForUpdateEvent?.Invoke(args);
        }
    }
}
