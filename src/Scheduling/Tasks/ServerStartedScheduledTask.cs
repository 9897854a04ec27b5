/*
 * Declares a built-in task with no settings of its own, saved under type id "server_started"; its
 * loading and saving come from SimpleScheduledTask.
 */
namespace LorriVo.Windows.Scheduling.Tasks
{
    internal sealed class ServerStartedScheduledTask : SimpleScheduledTask<ServerStartedScheduledTask>, IBuiltinScheduledTask
    {
        static ServerStartedScheduledTask()
        {
            TypeId = "server_started";
        }
        public BuiltinScheduledTaskType GetBuiltinTaskType()
            => BuiltinScheduledTaskType.ServerStarted;
    }
}
