/*
 * Describes a scheduled task with a delay and an optional repeat period, each given as a number
 * plus a time unit, and registered under the type id "after_started". LoadInternal parses these
 * four settings from a string dictionary, and SaveInternal writes them back with units stored as
 * their integer values. CopyToInternal copies the base fields first and then all four settings.
 */
using System.Collections.Generic;

namespace LorriVo.Windows.Scheduling.Tasks
{
    internal sealed class AfterStartedScheduledTask : ScheduledTask<AfterStartedScheduledTask>, IBuiltinScheduledTask
    {
        public int DelayTime { get; set; }

        public int PeriodTime { get; set; }

        public ScheduledTaskTimeUnit DelayTimeUnit { get; set; }

        public ScheduledTaskTimeUnit PeriodTimeUnit { get; set; }

        static AfterStartedScheduledTask()
        {
            TypeId = "after_started";
        }

        public AfterStartedScheduledTask()
        {
        }

        protected override bool LoadInternal(Dictionary<string, string> dict)
        {
            // Loading fails when the delay time or its unit is missing or unparsable; unit values
            // of 4 or higher are rejected.
            if (!dict.TryGetValue("delayTime", out string text) || !int.TryParse(text, out int delayTime))
                return false;
            if (!dict.TryGetValue("delayTimeUnit", out text) || !int.TryParse(text, out int delayTimeUnit) || delayTimeUnit >= 4)
                return false;
            DelayTime = delayTime;
            DelayTimeUnit = (ScheduledTaskTimeUnit)delayTimeUnit;
            // A missing, unparsable or non-positive period means no repetition: PeriodTime becomes
            // 0 with Second as the unit, and periodTimeUnit is not read. For example, periodTime
            // "0" loads as 0 even if periodTimeUnit is "9".
            if (!dict.TryGetValue("periodTime", out text) || !int.TryParse(text, out int periodTime) || periodTime <= 0)
            {
                PeriodTime = 0;
                PeriodTimeUnit = ScheduledTaskTimeUnit.Second;
            }
            else
            {
                // A false return here leaves the delay values already assigned above.
                if (!dict.TryGetValue("periodTimeUnit", out text) || !int.TryParse(text, out int periodTimeUnit) || periodTimeUnit >= 4)
                    return false;
                PeriodTime = periodTime;
                PeriodTimeUnit = (ScheduledTaskTimeUnit)periodTimeUnit;
            }
            return true;
        }

        protected override void SaveInternal(Dictionary<string, string> dict)
        {
            dict["delayTime"] = DelayTime.ToString();
            dict["delayTimeUnit"] = ((int)DelayTimeUnit).ToString();
            int periodTime = PeriodTime;
            // The period keys are left out when no period is set, and LoadInternal reads that
            // absence back as period 0.
            if (periodTime <= 0)
                return;
            dict["periodTime"] = periodTime.ToString();
            dict["periodTimeUnit"] = ((int)PeriodTimeUnit).ToString();
        }

        public BuiltinScheduledTaskType GetBuiltinTaskType()
        {
            return BuiltinScheduledTaskType.AfterStarted;
        }

        protected override void CopyToInternal(AfterStartedScheduledTask task)
        {
            base.CopyToInternal(task);
            task.DelayTime = DelayTime;
            task.DelayTimeUnit = DelayTimeUnit;
            task.PeriodTime = PeriodTime;
            task.PeriodTimeUnit = PeriodTimeUnit;
        }
    }
}
