/*
 * Holds a date and time pattern as seven integer fields, stored under the keys year, month, day,
 * day_of_week, hour, minute and second. -1, the default, marks a field as unset, and IsValid is
 * true once any field is above -1. GetField reads one field selected through the DateTimeField
 * enum.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LorriVo.Windows.Scheduling.Tasks
{
    internal sealed class SystemTimeScheduledTask : ScheduledTask<SystemTimeScheduledTask>, IBuiltinScheduledTask
    {
        static SystemTimeScheduledTask()
        {
            TypeId = "system_time";
        }

        public int Year { get; set; } = -1;
        public int Month { get; set; } = -1;
        public int Day { get; set; } = -1;
        public int Hour { get; set; } = -1;
        public int Minute { get; set; } = -1;
        public int Second { get; set; } = -1;
        public int DayOfWeek { get; set; } = -1;
        public bool IsValid
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => Year > -1 || Month > -1 || Day > -1 || Hour > -1 || Minute > -1 || Second > -1 || DayOfWeek > -1;
        }
        public BuiltinScheduledTaskType GetBuiltinTaskType()
            => BuiltinScheduledTaskType.SystemTime;
        public int GetField(DateTimeField field)
        {
            switch (field)
            {
                case DateTimeField.Year:
                    return Year;
                case DateTimeField.Month:
                    return Month;
                case DateTimeField.Day:
                    return Day;
                case DateTimeField.DayOfWeek:
                    return DayOfWeek;
                case DateTimeField.Hour:
                    return Hour;
                case DateTimeField.Minute:
                    return Minute;
                case DateTimeField.Second:
                    return Second;
                // None, _Last and any undefined value give -1, the unset marker.
                default:
                    return -1;
            }
        }

        protected override bool LoadInternal(Dictionary<string, string> dict)
        {
            // The indexer throws if a key is missing, which fails the whole load through the base
            // class's catch. A value that does not parse leaves its field unchanged, which is -1
            // on a new task.
            if (int.TryParse(dict["year"], out int value))
            {
                Year = value;
            }
            if (int.TryParse(dict["month"], out value))
            {
                Month = value;
            }
            if (int.TryParse(dict["day"], out value))
            {
                Day = value;
            }
            if (int.TryParse(dict["day_of_week"], out value))
            {
                // Only 0 to 6 is kept, so "3" stores 3 while "9" or "-2" store -1; the other
                // fields accept any parsed integer.
                DayOfWeek = (value < 0 || value >= 7) ? -1 : value;
            }
            if (int.TryParse(dict["hour"], out value))
            {
                Hour = value;
            }
            if (int.TryParse(dict["minute"], out value))
            {
                Minute = value;
            }
            if (int.TryParse(dict["second"], out value))
            {
                Second = value;
            }
            return true;
        }
        protected override void SaveInternal(Dictionary<string, string> dict)
        {
            // All seven fields are written, -1 included, so every key that LoadInternal indexes is
            // present on reload.
            dict["year"] = Year.ToString();
            dict["month"] = Month.ToString();
            dict["day"] = Day.ToString();
            dict["day_of_week"] = DayOfWeek.ToString();
            dict["hour"] = Hour.ToString();
            dict["minute"] = Minute.ToString();
            dict["second"] = Second.ToString();
        }
        protected override void CopyToInternal(SystemTimeScheduledTask task)
        {
            base.CopyToInternal(task);
            task.Year = Year;
            task.Month = Month;
            task.Day = Day;
            task.DayOfWeek = DayOfWeek;
            task.Hour = Hour;
            task.Minute = Minute;
            task.Second = Second;
        }

        /// <summary>
        /// Year through Second are numbered 0 to 6 and _Last is 7, the field count; DayOfWeek comes
        /// right after Day here, unlike in the property order.
        /// </summary>
        public enum DateTimeField : int
        {
            None = -1, Year = 0, Month, Day, DayOfWeek, Hour, Minute, Second, _Last
        }
    }
}
