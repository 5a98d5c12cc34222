namespace BeldeBex.Models
{
    /// <summary>
    /// Access "Server": the images are file names in DataFolderPath/boot.
    /// </summary>
    public class Server
    {
        public string Name { get; set; }
        public string IconName { get; set; }
        public string BackgroundImageName { get; set; }
        public ServerDatabase Database { get; set; } = new ServerDatabase();
    }

    /// <summary>
    /// The MariaDB database that holds the whitelist and the banlist.
    /// </summary>
    public class ServerDatabase
    {
        public string Host { get; set; }
        public int Port { get; set; } = 3306;
        public string Username { get; set; }
        public string Password { get; set; }
        public string DatabaseName { get; set; }
    }

    /// <summary>
    /// Access "Game": where the game connects and where the Steam query is answered.
    /// </summary>
    public class AccessGame
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public int SteamQueryPort { get; set; }
    }
}
