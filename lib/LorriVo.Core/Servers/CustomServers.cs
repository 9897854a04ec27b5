/*
 * Runs a server from a file the user picks instead of from downloaded software. The shared base
 * keeps that file's path, stored in the server info as filename, and its install task shows a file
 * picker and records the choice. Each subclass supplies the file filter, the type name shown in
 * the picker, and how to start the file. Each context offers the single version custom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// A server run from a file the user chose (a jar, a program or a script); installing or
    /// updating it asks for the file.
    /// </summary>
    public abstract class CustomServerBase : Server
    {
        public const string CustomVersion = "custom";

        /// <summary>
        /// Stays empty until a file is chosen or loaded; an empty name resolves to the server
        /// folder itself.
        /// </summary>
        private string _filename = string.Empty;

        /// <summary>The file, relative to the server's folder when it lies inside it.</summary>
        public string Filename => _filename;

        public void SetFilename(string filename)
        {
            // A relative name is taken from the server folder, while an absolute one stays as it
            // is because Combine drops the first part.
            string full = Path.GetFullPath(Path.Combine(ServerDirectory, filename));
            // The trailing separator makes the prefix test match whole folder names only. For
            // folder /srv/a and file /srv/a/bin/s.jar the stored name is bin/s.jar, while a file
            // in a sibling folder such as /srv/ab is kept absolute.
            string directory = Path.GetFullPath(ServerDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            _filename = full.StartsWith(directory, StringComparison.Ordinal) ? full.Substring(directory.Length) : full;
        }

        protected string FullFilename => Path.GetFullPath(Path.Combine(ServerDirectory, _filename));

        protected abstract ICustomSoftwareContext GetCustomSoftware();

        protected abstract string GetFileFilter();

        protected override bool LoadServerCore(JsonPropertyFile info)
        {
            // A missing filename, or one that is not a JsonValue, loads as empty.
            _filename = (info["filename"] as JsonValue)?.GetValue<string>() ?? string.Empty;
            return true;
        }

        protected override void SaveServerCore(JsonPropertyFile info) => info["filename"] = JsonValue.Create(_filename);

        public override string GetReadableVersion() => Path.GetFileName(_filename);

        public override InstallTask? GenerateInstallServerTask(string version)
        {
            // The callback needs the task itself to show the picker, so the variable is declared
            // and captured first and assigned afterwards; it is set by the time the callback runs.
            ExtraFeaturedInstallTask? self = null;
            // The version passed in is ignored, and the install always records CustomVersion.
            self = new ExtraFeaturedInstallTask(this, CustomVersion, (task, token) =>
            {
                string? chosen = self!.ChooseFile(GetCustomSoftware().GetFileExtensionTypeName(), GetFileFilter(), ServerDirectory);
                // A cancelled picker or a path that no longer exists fails the install and leaves
                // the previous filename unchanged.
                if (chosen is null || !File.Exists(chosen))
                    return new ValueTask<bool>(false);
                SetFilename(chosen);
                OnServerVersionInstalled(CustomVersion);
                return new ValueTask<bool>(true);
            });
            return self;
        }

        internal sealed class Context<TServer> : SoftwareContextBase<TServer>, ICustomSoftwareContext where TServer : Server
        {
            private readonly string _typeName;

            public Context(string softwareId, string typeName) : base(softwareId) => _typeName = typeName;

            public string GetFileExtensionTypeName() => _typeName;

            /// <summary>
            /// The single version is given without any network call.
            /// </summary>
            protected override Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync() => Task.FromResult<IReadOnlyList<string>>(new[] { CustomVersion });
        }
    }

    public sealed class CustomJarServer : CustomServerBase
    {
        public static ICustomSoftwareContext Software { get; } = new Context<CustomJarServer>("custom_jar", "Java Archive");

        protected override ICustomSoftwareContext GetCustomSoftware() => Software;

        protected override string GetFileFilter() => "*.jar";

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
        {
            JavaRuntimeEnvironment java = environment as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            return (java.JavaPath, java.GetArguments(FullFilename));
        }
    }

    public sealed class CustomExeServer : CustomServerBase
    {
        public static ICustomSoftwareContext Software { get; } = new Context<CustomExeServer>("custom_exe", "Executable");

        protected override ICustomSoftwareContext GetCustomSoftware() => Software;

        protected override string GetFileFilter() => "*.exe";

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment) => (FullFilename, string.Empty);
    }

    public sealed class CustomBatServer : CustomServerBase
    {
        public static ICustomSoftwareContext Software { get; } = new Context<CustomBatServer>("custom_bat", "Batch Script");

        protected override ICustomSoftwareContext GetCustomSoftware() => Software;

        protected override string GetFileFilter() => "*.bat";

        /// <summary>A batch script runs in cmd on Windows and in sh elsewhere.</summary>
        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
            => Environment.OSVersion.Platform == PlatformID.Win32NT ? ("cmd.exe", $"/c \"{FullFilename}\"") : ("/bin/sh", $"\"{FullFilename}\"");
    }
}
