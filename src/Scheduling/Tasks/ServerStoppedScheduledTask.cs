/*
 * Declares a built-in task with no settings of its own, saved under type id "server_stopped"; its
 * loading and saving come from SimpleScheduledTask.
 */
namespace LorriVo.Windows.Scheduling.Tasks
{
    internal sealed class ServerStoppedScheduledTask : SimpleScheduledTask<ServerStoppedScheduledTask>, IBuiltinScheduledTask
    {
        static ServerStoppedScheduledTask()
        {
            TypeId = "server_stopped";
        }
        public BuiltinScheduledTaskType GetBuiltinTaskType()
            => BuiltinScheduledTaskType.ServerStopped;
    }
}
