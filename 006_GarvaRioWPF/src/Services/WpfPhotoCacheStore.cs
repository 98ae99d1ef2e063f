using System.IO;
using GarvaRio.Core.Interfaces;

namespace GarvaRio.WPF.Services
{
    /// <summary>
    /// Stores each user's cached profile photo as a JPEG in LocalAppData. The path is deterministic
    /// from the user id, so nothing needs to be remembered across restarts.
    /// </summary>
    public class WpfPhotoCacheStore : IPhotoCacheStore
    {
        /// <summary>
        /// Only builds the path. The folder is not created here, so whoever writes the file has to
        /// create it.
        /// </summary>
        public string GetCacheFilePath(Guid userId)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telnotor",
                "PhotoCache");

            return Path.Combine(folder, $"{userId}.jpg");
        }
    }
}
