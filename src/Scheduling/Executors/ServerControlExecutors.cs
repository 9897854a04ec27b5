using LorriVo.Windows.GUI.Forms;

namespace LorriVo.Windows.Scheduling.Executors
{
    /// <summary>
    /// Stops the server, as the console's stop button does.
    /// </summary>
    internal sealed class StopServerTaskExecutor : TaskExecutor<StopServerTaskExecutor>, IBuiltinTaskExecutor
    {
        static StopServerTaskExecutor()
        {
            TypeId = "stop_server";
        }

        public BuiltinTaskExecutorType GetBuiltinExecutorType() => BuiltinTaskExecutorType.ServerControl;

        public override void Run(ServerRuntimeObject runtimeObject, object handledObject)
        {
            (handledObject as ServerConsole)?.StopServer();
        }
    }

    /// <summary>
    /// Restarts the server: it is stopped and starts again when it has ended.
    /// </summary>
    internal sealed class RestartServerTaskExecutor : TaskExecutor<RestartServerTaskExecutor>, IBuiltinTaskExecutor
    {
        static RestartServerTaskExecutor()
        {
            TypeId = "restart_server";
        }

        public BuiltinTaskExecutorType GetBuiltinExecutorType() => BuiltinTaskExecutorType.ServerControl;

        public override void Run(ServerRuntimeObject runtimeObject, object handledObject)
        {
            if (handledObject is ServerConsole console)
            {
                console.MarkRestart(true);
                console.StopServer();
            }
        }
    }
}
