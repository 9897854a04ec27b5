using System;
using LorriVo.Core.Runtime;

namespace LorriVo.Core
{
    /// <summary>
    /// The step an install task is at; <see cref="Updated"/> is raised when its figures change.
    /// </summary>
    public abstract class AbstractInstallStatus
    {
        public event EventHandler? Updated;

        protected void OnUpdated() => Updated?.Invoke(this, EventArgs.Empty);
    }

    public sealed class PreparingInstallStatus : AbstractInstallStatus
    {
    }

    /// <summary>A download; <see cref="Percentage"/> is -1 while the size is unknown.</summary>
    public class DownloadStatus : AbstractInstallStatus
    {
        private double _percentage = -1;

        public DownloadStatus(string downloadFrom) => DownloadFrom = downloadFrom;

        public string DownloadFrom { get; }

        public double Percentage
        {
            get => _percentage;
            set
            {
                _percentage = value;
                OnUpdated();
            }
        }
    }

    public sealed class DecompressionStatus : AbstractInstallStatus
    {
        private double _percentage = -1;

        public double Percentage
        {
            get => _percentage;
            set
            {
                _percentage = value;
                OnUpdated();
            }
        }
    }

    /// <summary>A downloaded file's hash being checked.</summary>
    public sealed class ValidatingStatus : AbstractInstallStatus
    {
        public ValidatingStatus(string filename) => Filename = filename;

        public string Filename { get; }
    }

    /// <summary>A tool's run in three steps (getting ready, updating, working), with its
    /// percentage, or -1 while it is not known.</summary>
    public abstract class ToolInstallStatus : AbstractInstallStatus
    {
        private SpigotBuildToolsStatus.ToolState _state;
        private double _percentage = -1;

        public SpigotBuildToolsStatus.ToolState State
        {
            get => _state;
            set
            {
                _state = value;
                OnUpdated();
            }
        }

        public double Percentage
        {
            get => _percentage;
            set
            {
                _percentage = value;
                OnUpdated();
            }
        }
    }

    /// <summary>Spigot's BuildTools: getting ready, updating its sources, then building.</summary>
    public sealed class SpigotBuildToolsStatus : ToolInstallStatus
    {
        public enum ToolState
        {
            Initialize,
            Update,
            Build,
        }
    }

    /// <summary>A loader's installer (Fabric, Quilt), in the same three steps as BuildTools.</summary>
    public sealed class FabricInstallerStatus : ToolInstallStatus
    {
    }

    /// <summary>An installer process running; its output lines are raised as they come.</summary>
    public sealed class ProcessStatus : AbstractInstallStatus
    {
        public event MessageReceivedEventHandler? ProcessMessageReceived;

        public void OnMessageReceived(string message, bool isError)
            => ProcessMessageReceived?.Invoke(this, new MessageReceivedEventArgs(message, isError));
    }
}
