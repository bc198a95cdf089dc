/*
 * Groups one signed-in account's values as public string fields that callers read and assign
 * directly, with no checks.
 */

namespace FendaNix.Core {
    public sealed class MicrosoftAccount {
        public string PlayerName;
        public string Uuid;
        public string XboxUserId;
        public string RefreshToken;
        public string MinecraftAccessToken;
        public string LauncherAlias;

        /// <summary>
        /// Sets nothing, so each field stays null until assigned.
        /// </summary>
        public MicrosoftAccount() {
        }
    }
}
