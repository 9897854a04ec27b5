/*
 * Turns byte counts into localized size text and manages the JVM heap options -Xmx and -Xms for a
 * Java runtime. ReadMemInfo splits the runtime's pre-argument string into the two memory text
 * boxes plus a list of all remaining arguments. SaveMemInfo rebuilds the string from those same
 * three places, so the two are used as a pair on the same boxes and list. ParseMem normalizes
 * typed sizes, GetDefaultMemorySize proposes sizes from installed physical memory, and the unit
 * names are localized once, before the class is first used.
 */
using ConcreteUI.Controls;
using System;
using System.Runtime.CompilerServices;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Common.Collections;
using LorriVo.Core.Runtime;
using LorriVo.Windows.Native;
using LorriVo.Common.Text;

namespace LorriVo.Windows.GUI.Utils
{
    static partial class MemoryCalculationUtils
    {
        /// <summary>
        /// Inputs above this bound make GetMemoryCount return null instead of a string.
        /// </summary>
        private const ulong MemoryCountLimit = 4611686018427387903UL;

        /// <summary>
        /// Localized unit names indexed from 0 (byte) to 5 (PiB); GetMemoryCount's baseUnit and
        /// loop index into this order.
        /// </summary>
        private static readonly string[] MemoryUnits;

        static MemoryCalculationUtils()
        {
            // The keys are overwritten in place with their translations, so array positions keep
            // the byte-to-PiB order.
            string[] memoryUnits = new string[] { "byte", "kib", "mib", "gib", "tib", "pib" };
            ILocalizationProvider localizationProvider = LocalizationProviders.GetCurrentProvider();
            for (int i = 0; i < memoryUnits.Length; i++)
            {
                memoryUnits[i] = localizationProvider["memory_unit." + memoryUnits[i]];
            }
            MemoryUnits = memoryUnits;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetMemoryCount(ulong rawValue, int baseUnit = 0)
        {
            if (rawValue > MemoryCountLimit)
            {
                return null;
            }
            string[] MemoryUnits = MemoryCalculationUtils.MemoryUnits;
            // The value is kept in tenths of the current unit, which leaves one decimal digit
            // after each division by 1024.
            ulong value = rawValue * 10;
            int lastUnitIndex = MemoryUnits.Length - 1;
            // Each step divides by 1024 and moves one unit up while more than 1024.0 of the
            // current unit remains. For example, rawValue 1536 gives 15360 tenths of a byte, which
            // exceeds 10240, so it shifts to 15 and returns at KiB with 15 tenths. Exactly 1024
            // bytes gives 10240, which is not greater, so it stays in bytes. A baseUnit of 5 or
            // more skips the loop.
            for (int i = baseUnit; i < lastUnitIndex; i++)
            {
                if (value > (10 * 1024))
                {
                    value >>= 10;
                    continue;
                }
                else
                {
                    return MakeMemoryString(MemoryUnits[i], (uint)value);
                }
            }
            // Anything still large after passing the unit before the last is reported in the last
            // unit, PiB.
            return MakeMemoryString(MemoryUnits[lastUnitIndex], (uint)value);
        }

        /// <summary>
        /// Normalizes both size strings in place and fills a missing one from the other, so
        /// afterwards both are null or both are non-null.
        /// </summary>
        public static void ParseMem(ref string memMax, ref string memMin)
        {
            bool isMemMaxNull = string.IsNullOrWhiteSpace(memMax);
            bool isMemMinNull = string.IsNullOrWhiteSpace(memMin);
            if (!isMemMaxNull)
            {
                // A bare number is taken as mebibytes: "0512" parses to 512 and becomes "512M".
                if (int.TryParse(memMax, out int result))
                {
                    memMax = result + "M";
                }
                else
                {
                    // Otherwise leading zeros and any trailing b or B are stripped, so "02GB"
                    // becomes "2G".
                    memMax = memMax.TrimStart('0').TrimEnd('b', 'B');
                }
            }
            if (!isMemMinNull)
            {
                if (int.TryParse(memMin, out int result))
                {
                    memMin = result + "M";
                }
                else
                {
                    memMin = memMin.TrimStart('0').TrimEnd('b', 'B');
                }
            }
            // Blank or whitespace-only values count as missing. When both are missing both come
            // back null; when only one is missing it copies the other's already normalized value.
            if (isMemMaxNull)
            {
                if (isMemMinNull)
                {
                    memMax = memMin = null;
                    return;
                }
                else
                {
                    memMax = memMin;
                    return;
                }
            }
            if (isMemMinNull)
            {
                memMin = memMax;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static (ulong MinMem, ulong MaxMem) GetDefaultMemorySize()
        {
            PerformanceInformation performance = default;
            // If the performance query fails, both sizes fall back to 1024 MiB.
            if (!PsApi.GetPerformanceInfo(&performance, (uint)sizeof(PerformanceInformation)))
            {
                return (1024, 1024); // Set default value to 1024
            }
            // Total physical pages times the page size gives bytes, and the shift right by 20
            // turns that into MiB.
            ulong physMemSizeMiB = ((ulong)performance.PhysicalTotal * (uint)Environment.SystemPageSize) >> 20;
            ulong minMemory, maxMemory;
            // Below 1 GiB both sizes equal all physical memory, and from 1 GiB to under 2 GiB both
            // are 1024. From 2 GiB up the minimum stays 1024 and the maximum is half, so 16384 MiB
            // yields (1024, 8192).
            if (physMemSizeMiB < 1024)
            {
                minMemory = maxMemory = physMemSizeMiB;
            }
            else if (physMemSizeMiB < 2048)
            {
                maxMemory = minMemory = 1024;
            }
            else
            {
                minMemory = 1024;
                maxMemory = physMemSizeMiB >> 1;
            }
            return (minMemory, maxMemory);
        }

        /// <summary>
        /// Split character for the space-separated Java pre-argument string.
        /// </summary>
        internal readonly static char[] separator = new char[] { ' ' };

        public static void ReadMemInfo(JavaRuntimeEnvironment env, TextBox memMaxBox, TextBox memMinBox, UnwrappableList<string> javaPreArgList)
        {
            string preArgs = env.JavaPreArguments;
            string memMax = null, memMin = null;
            // When the pre-argument string is empty the list is left as it was; otherwise it is
            // cleared and refilled.
            if (!string.IsNullOrEmpty(preArgs))
            {
                javaPreArgList?.Clear();
                string[] args = preArgs.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0, length = args.Length; i < length; i++)
                {
                    string arg = args[i];
                    // A repeated -Xmx or -Xms keeps the last one seen. The four-character prefix
                    // is dropped and the rest, such as "2G", goes to the box.
                    if (arg.StartsWith("-Xmx"))
                    {
                        memMax = arg.Substring(4);
                    }
                    else if (arg.StartsWith("-Xms"))
                    {
                        memMin = arg.Substring(4);
                    }
                    else
                    {
                        javaPreArgList?.Add(arg);
                    }
                }
            }
            // A box shows "0M" when its option was not present.
            memMaxBox.Text = memMax ?? "0M";
            memMinBox.Text = memMin ?? "0M";
        }

        public unsafe static void SaveMemInfo(JavaRuntimeEnvironment env, TextBox memMaxBox, TextBox memMinBox, UnwrappableList<string> javaPreArgList, bool isModpack)
        {
            string memMax = memMaxBox.Text;
            string memMin = memMinBox.Text;
            memMax = FixMemString(memMax.Trim(), isModpack);
            memMin = FixMemString(memMin.Trim(), isModpack);
            StringBuilderTiny stringBuilder = default;
            const int bufferSize = 2048;
            // The builder writes into this 2048-character stack buffer.
            var buffer = stackalloc char[bufferSize];
            stringBuilder.SetStartPointer(buffer, bufferSize);
            bool flag = false;
            if (!string.IsNullOrEmpty(memMax))
            {
                stringBuilder.Append("-Xmx");
                stringBuilder.Append(memMax);
                flag = true;
            }
            if (!string.IsNullOrEmpty(memMin))
            {
                // flag records whether anything has been written yet, so a space goes only between
                // items.
                if (flag)
                {
                    stringBuilder.Append(' ');
                }
                stringBuilder.Append("-Xms");
                stringBuilder.Append(memMin);
                flag = true;
            }
            // Unlike ReadMemInfo, the list must be non-null here because its Count is read
            // directly.
            int preArgCount = javaPreArgList.Count;
            if (preArgCount > 0)
            {
                string[] preArgs = javaPreArgList.Unwrap();
                if (flag)
                {
                    stringBuilder.Append(' ');
                }
                // The loop is bounded by Count rather than by the unwrapped array's length. Each
                // argument is followed by a space, and the final trailing one is removed
                // afterwards.
                for (int i = 0; i < preArgCount; i++)
                {
                    stringBuilder.Append(preArgs[i]);
                    stringBuilder.Append(' ');
                }
                stringBuilder.RemoveLast();
            }
            // The result has the form "-Xmx<max> -Xms<min> arg1 arg2", and it is read out before
            // the builder is disposed.
            env.JavaPreArguments = stringBuilder.ToString();
            stringBuilder.Dispose();
        }
    }
}
