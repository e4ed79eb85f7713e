/*
 * Plain settings classes with defaults built in, so a partly filled configuration still works. The
 * Database, Games and Realms members start as empty objects or lists, so code can read them
 * without checking for null. Only some strings start empty; the others stay null when unset.
 */
using System.Collections.Generic;

namespace Torsario.Launcher.Infrastructure
{
    public sealed class AppSettings
    {
        /// <summary>
        /// Demo mode is on unless the loaded configuration sets it to false.
        /// </summary>
        public bool DemoMode { get; set; } = true;
        public string ApiBaseUrl { get; set; } = "";
        public string ApiHmacSecret { get; set; } = "";
        public string VoiceHost { get; set; } = "";
        public DatabaseSettings Database { get; set; } = new DatabaseSettings();
        public List<GameSettings> Games { get; set; } = new List<GameSettings>();
        public List<RealmSettings> Realms { get; set; } = new List<RealmSettings>();
    }

    public sealed class GameSettings
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// A "#RRGGBB" hex colour, used when a game sets no accent of its own.
        /// </summary>
        public string Accent { get; set; } = "#FF4655";
        public string Tagline { get; set; } = "";
        /// <summary>
        /// Unlike Tagline, this has no default and is null when unset.
        /// </summary>
        public string TaglineEn { get; set; }
        /// <summary>
        /// Defaults to "full" when the configuration gives no mode.
        /// </summary>
        public string Mode { get; set; } = "full";
        public string ManifestUrl { get; set; }
        public string ExecutablePath { get; set; }
        public string LaunchArguments { get; set; }
        public string InstallPath { get; set; }
        public string InstallFolderName { get; set; }
        public string ExeRelative { get; set; }
        public string WebInfoUrl { get; set; }
        public string SplashLogo { get; set; }
        public string SplashLine1 { get; set; }
        public string SplashLine2 { get; set; }
        public bool SplashInline { get; set; }

        public string Family { get; set; }

        public string InstallKey { get; set; }

        public bool StaffOnly { get; set; }
    }
}
