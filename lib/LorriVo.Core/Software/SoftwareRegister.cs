/*
 * Keeps registered software contexts in two concurrent maps, one by id and one by server type,
 * filled together by TryRegisterServerSoftwareAsync. Server uses the type map to create servers
 * and the id map to load them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// The server softwares the program knows, by id and by server type.
    /// </summary>
    public static class SoftwareRegister
    {
        /// <summary>
        /// Ids match regardless of case, so "Paper" and "paper" are one id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ISoftwareContext> _byId = new ConcurrentDictionary<string, ISoftwareContext>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<Type, ISoftwareContext> _byType = new ConcurrentDictionary<Type, ISoftwareContext>();

        public static Type[] RegisteredServerTypes => _byType.Keys.ToArray();

        /// <summary>Registers <paramref name="context"/> when it initializes; false when it does not or
        /// its id is taken.</summary>
        public static async Task<bool> TryRegisterServerSoftwareAsync(ISoftwareContext context)
        {
            if (!await context.TryInitializeAsync().ConfigureAwait(false))
                return false;
            if (!_byId.TryAdd(context.GetSoftwareId(), context))
                return false;
            // The id check guards only the id map; a second context for the same server type
            // replaces the type entry.
            _byType[context.GetServerType()] = context;
            return true;
        }

        public static ISoftwareContext? GetSoftwareContext(Type serverType, bool throwIfNotRegistered)
        {
            // Only the exact type is looked up; a subclass of a registered type is not found.
            if (_byType.TryGetValue(serverType, out ISoftwareContext? context))
                return context;
            if (throwIfNotRegistered)
                throw new ServerSoftwareIsNotRegisteredException(serverType.Name);
            return null;
        }

        public static ISoftwareContext? GetSoftwareContext(string softwareId)
            => _byId.TryGetValue(softwareId, out ISoftwareContext? context) ? context : null;
    }
}
