/*
 * Opens what the server keeps in its data folder: the settings, the at-rest key and the database.
 */
namespace Cablink.Server.Data;

public sealed class ServerRuntime
{
    public ServerConfig Config { get; }
    public Database Database { get; }

    private ServerRuntime(ServerConfig config, Database database)
    {
        Config = config;
        Database = database;
    }

    public static ServerRuntime Open(string dataDir) =>
        new(ServerConfig.Load(dataDir),
            new Database(Path.Combine(dataDir, "cablink.db"), AtRestCrypto.LoadOrCreate(dataDir)));
}
