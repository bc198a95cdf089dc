/*
 * Holds one local profile as public fields with ready defaults, so a new instance can be used
 * before any settings are loaded.
 */
using System;
using System.IO;

namespace FendaNix.Core {
    /// <summary>Single local profile: player name, game directory, Java path, RAM.</summary>
    public sealed class Profile {
        public string PlayerName      = "Player";
        public string AccountType     = "";
        public string AccountUuid     = "";
        /// <summary>
        /// Defaults to the .minecraft folder inside the user's roaming application data folder.
        /// </summary>
        public string GameDirectory   = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        public string JavaPath        = "java.exe";
        public string Version         = "";
        public int    RamMb           = 2048;
        public string MicrosoftClientId = "";
    }
}
