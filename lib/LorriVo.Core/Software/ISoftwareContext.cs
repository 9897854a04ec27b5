using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorriVo.Core.Software
{
    /// <summary>
    /// A server software: its id, the server type it makes, and its version list (loaded from its
    /// service the first time it is asked for).
    /// </summary>
    public interface ISoftwareContext
    {
        string GetSoftwareId();

        Type GetServerType();

        /// <summary>Gets the software ready to be registered; needs no network.</summary>
        Task<bool> TryInitializeAsync();

        /// <summary>The versions that can be installed, newest first; empty when the list cannot
        /// be had.</summary>
        Task<IReadOnlyList<string>> GetSoftwareVersionsAsync();
    }

    /// <summary>A loader whose versions belong to one Minecraft version each (Forge, NeoForge).</summary>
    public interface IForgeLikeSoftwareContext : ISoftwareContext
    {
        Task<IReadOnlyList<string>> GetForgeVersionsFromMinecraftVersionAsync(string minecraftVersion);
    }

    /// <summary>A loader whose versions go with any Minecraft version (Fabric, Quilt).</summary>
    public interface IFabricLikeSoftwareContext : ISoftwareContext
    {
        Task<IReadOnlyList<string>> GetSoftwareLoaderVersionsAsync();
    }

    /// <summary>A server run from a file the user brings.</summary>
    public interface ICustomSoftwareContext : ISoftwareContext
    {
        /// <summary>What the file is called in the file dialog, for example "Java Archive".</summary>
        string GetFileExtensionTypeName();
    }
}
