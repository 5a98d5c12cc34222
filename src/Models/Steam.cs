namespace BeldeBex.Models
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using ValveKeyValue;

    public static class Steam
    {
        /// <summary>
        /// Reads the SteamID64 of the most recent user from the Steam folder's
        /// config/loginusers.vdf, then stores and saves it as the SteamID setting. False when
        /// there is no Steam folder or no such user.
        /// </summary>
        public static async Task<bool> GetSteamId()
        {
            string? steamPath = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
                : Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam");
            string loginUsersPath = Path.Join(steamPath, "config", "loginusers.vdf");
            if (steamPath is null || !File.Exists(loginUsersPath))
            {
                return false;
            }

            KVObject users;
            await using (var stream = File.OpenRead(loginUsersPath))
            {
                users = KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream);
            }

            KVObject? mostRecent = users.Children.FirstOrDefault(user => user["MostRecent"]?.ToString() == "1");
            if (mostRecent is null || !long.TryParse(mostRecent.Name, out long steamId))
            {
                return false;
            }

            Settings.Set("SteamID", steamId);
            await Settings.SaveAsync();
            return true;
        }
    }
}
