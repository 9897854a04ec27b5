using System.Globalization;

namespace LorriVo.Windows.GUI.Utils
{
    static partial class MemoryCalculationUtils
    {
        /// <summary>A size kept in tenths of <paramref name="unit"/>: 15 with KiB gives "1.5 KiB".</summary>
        private static string MakeMemoryString(string unit, uint tenths)
            => (tenths / 10).ToString(CultureInfo.InvariantCulture) + "." + (tenths % 10).ToString(CultureInfo.InvariantCulture) + " " + unit;

        /// <summary>
        /// A heap size box's text as -Xmx/-Xms take it: a bare number is megabytes, leading zeros
        /// and a trailing b/B go. Blank or zero means no flag (null), except for a modpack server,
        /// which always gets a size, by default the smaller one this machine suggests.
        /// </summary>
        private static string FixMemString(string mem, bool isModpack)
        {
            if (ulong.TryParse(mem, NumberStyles.None, CultureInfo.InvariantCulture, out ulong megabytes))
                mem = megabytes == 0 ? string.Empty : megabytes.ToString(CultureInfo.InvariantCulture) + "M";
            else
                mem = mem.TrimStart('0').TrimEnd('b', 'B');
            if (mem.Length == 0 || !char.IsDigit(mem[0]))
                return isModpack ? GetDefaultMemorySize().MinMem.ToString(CultureInfo.InvariantCulture) + "M" : null;
            return mem;
        }
    }
}
