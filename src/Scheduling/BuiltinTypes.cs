namespace LorriVo.Windows.Scheduling
{
    /// <summary>
    /// The events that trigger the built-in task types.
    /// </summary>
    internal enum BuiltinScheduledTaskType
    {
        ServerStarted,
        ServerStopped,
        MessageFilter,
        AfterStarted,
        SystemTime,
    }

    /// <summary>
    /// A task type built into the program; the server console runs it on its event.
    /// </summary>
    internal interface IBuiltinScheduledTask
    {
        BuiltinScheduledTaskType GetBuiltinTaskType();
    }

    /// <summary>
    /// The units of a task's delay and period; the numbers are what the task files keep.
    /// </summary>
    internal enum ScheduledTaskTimeUnit
    {
        Second = 0,
        Minute = 1,
        Hour = 2,
        Day = 3,
    }
}
