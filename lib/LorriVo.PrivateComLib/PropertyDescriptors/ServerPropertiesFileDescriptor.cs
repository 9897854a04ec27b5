/*
 * Builds the starting entries of a Java Edition server.properties as an array of key and value
 * pairs, made anew on each call. Only the motd entry comes from the server given at construction,
 * and its name is read when the array is built, not when the descriptor is made.
 */
using LorriVo.Core;
using LorriVo.Core.Property;

namespace LorriVo.PrivateComLib.PropertyDescriptors
{
    /// <summary>
    /// The properties of a Java Edition server.properties with the values a new server starts
    /// with; the message of the day is the server's name.
    /// </summary>
    public sealed class ServerPropertiesFileDescriptor : IPropertyFileDescriptor
    {
        /// <summary>
        /// Read only for its ServerName, each time GetDefaultProperties runs.
        /// </summary>
        private readonly Server _server;

        public ServerPropertiesFileDescriptor(Server server) => _server = server;

        /// <summary>
        /// The level-seed and server-ip entries are empty strings, and query.port and server-port
        /// both hold 25565.
        /// </summary>
        public (string Key, string Value)[] GetDefaultProperties() => new[]
        {
            ("allow-flight", "false"),
            ("allow-nether", "true"),
            ("difficulty", "easy"),
            ("enable-command-block", "false"),
            ("enable-query", "false"),
            ("enable-rcon", "false"),
            ("gamemode", "survival"),
            ("generate-structures", "true"),
            ("hardcore", "false"),
            ("level-name", "world"),
            ("level-seed", string.Empty),
            ("level-type", "minecraft:normal"),
            ("max-players", "20"),
            ("motd", _server.ServerName),
            ("online-mode", "true"),
            ("pvp", "true"),
            ("query.port", "25565"),
            ("server-ip", string.Empty),
            ("server-port", "25565"),
            ("spawn-protection", "16"),
            ("view-distance", "10"),
            ("white-list", "false"),
        };
    }
}
