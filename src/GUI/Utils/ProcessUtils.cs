/*
 * Computes CPU usage as the change in busy time between two successive calls, divided by the
 * change in total system processor time. The whole-system figure keeps its last sample in one
 * shared static instance. Per-process figures keep theirs in instances looked up by process id.
 * The first sample for any source therefore yields 0, and later calls measure the interval since
 * the previous sample. The public methods round the result half away from zero to a whole percent.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using LorriVo.Common.Native;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.GUI.Utils
{
    static class ProcessUtils
    {
        /// <summary>
        /// Last whole-system sample, created with the public constructor and never placed in the
        /// per-id dictionary.
        /// </summary>
        private static readonly ProcessTickData data = new ProcessTickData();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static uint GetPercentProcessorTime()
        {
            ulong lpIdleTime, lpKernelTime, lpUserTime;
            if (!Kernel32.GetSystemTimes(&lpIdleTime, &lpKernelTime, &lpUserTime))
            {
                return 0;
            }
            ulong previousTotalTime = data.previousTotalTime;
            ulong previousTotalUsedTime = data.previousTotalUsedTime;
            // GetSystemTimes reports kernel time including idle time, so busy time is kernel minus
            // idle plus user. The comparison keeps the subtraction from wrapping when idle is not
            // below kernel.
            ulong currentTotalTime = lpKernelTime + lpUserTime;
            ulong currentTotalUsedTime = lpKernelTime > lpIdleTime ? lpKernelTime - lpIdleTime + lpUserTime : lpUserTime;
            // The new sample is stored before the check, so even the first call sets the baseline
            // for the next one.
            data.previousTotalTime = currentTotalTime;
            data.previousTotalUsedTime = currentTotalUsedTime;
            // A zero previous sample means there is no baseline yet, and 0 is returned.
            if (previousTotalTime > 0 && previousTotalUsedTime > 0)
            {
                ulong timeOffset = currentTotalTime - previousTotalTime;
                // Example: 250 busy units out of 1000 elapsed gives 25.0, and 37.5 would round to
                // 38.
                double percentageCalculated = (currentTotalUsedTime - previousTotalUsedTime) * 100.0 / timeOffset;
                if (percentageCalculated < 0)
                {
                    // Subtracting or adding 0.5 before truncating to int rounds half away from
                    // zero.
                    return (uint)(int)(percentageCalculated - 0.5);
                }
                else
                {
                    return (uint)(int)(percentageCalculated + 0.5);
                }
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static uint GetPercentProcessesTime(Win32NativeProcess[] processes)
        {
            ulong lpIdleTime, lpKernelTime, lpUserTime;
            if (!Kernel32.GetSystemTimes(&lpIdleTime, &lpKernelTime, &lpUserTime))
            {
                return 0;
            }
            // Each process is measured against this same system total, and their percentages are
            // summed before a single rounding.
            ulong currentTotalTime = lpKernelTime + lpUserTime;
            double percentageCalculated = 0;
            for (int i = 0, length = processes.Length; i < length; i++)
            {
                Win32NativeProcess process = processes[i];
                percentageCalculated += GetPercentProcessTime(process, currentTotalTime);
            }
            if (percentageCalculated < 0)
            {
                return (uint)(int)(percentageCalculated - 0.5);
            }
            else
            {
                return (uint)(int)(percentageCalculated + 0.5);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static uint GetPercentProcessTime(Win32NativeProcess process)
        {
            ulong lpIdleTime, lpKernelTime, lpUserTime;
            if (!Kernel32.GetSystemTimes(&lpIdleTime, &lpKernelTime, &lpUserTime))
            {
                return 0;
            }
            // This shares the per-id baseline with GetPercentProcessesTime, so calling both for
            // one process shortens the interval each of them measures.
            double percentageCalculated = GetPercentProcessTime(process, lpKernelTime + lpUserTime);
            if (percentageCalculated < 0)
            {
                return (uint)(int)(percentageCalculated - 0.5);
            }
            else
            {
                return (uint)(int)(percentageCalculated + 0.5);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe static double GetPercentProcessTime(Win32NativeProcess process, ulong currentTotalTime)
        {
            ulong lpCreationTime, lpExitTime, lpKernelTime, lpUserTime;
            if (!Kernel32.GetProcessTimes(process.Handle, &lpCreationTime, &lpExitTime, &lpKernelTime, &lpUserTime))
            {
                return 0;
            }
            ProcessTickData data = ProcessTickData.GetOrCreate(process.Id);
            data.AddRef();
            ulong previousTotalTime = data.previousTotalTime;
            ulong previousTotalUsedTime = data.previousTotalUsedTime;
            ulong currentTotalUsedTime = lpKernelTime + lpUserTime;
            // Here previousTotalTime stores the system total at this process's last sample, not a
            // process time.
            data.previousTotalTime = currentTotalTime;
            data.previousTotalUsedTime = currentTotalUsedTime;
            data.RemoveRef();
            if (previousTotalTime > 0 && previousTotalUsedTime > 0)
            {
                ulong timeOffset = currentTotalTime - previousTotalTime;
                return (currentTotalUsedTime - previousTotalUsedTime) * 100.0 / timeOffset;
            }
            return 0;
        }

        private sealed class ProcessTickData : DelayedCollectingObject
        {
            /// <summary>
            /// One entry per process id. ConcurrentDictionary.GetOrAdd may run the factory more
            /// than once under contention, but only one instance is kept.
            /// </summary>
            private static readonly ConcurrentDictionary<uint, ProcessTickData> _dict = new ConcurrentDictionary<uint, ProcessTickData>();

            public readonly uint _id;
            public long _disposed;

            public ulong previousTotalTime;
            public ulong previousTotalUsedTime;

            public ProcessTickData()
            {
                this._id = default;
                this._disposed = default;
                this.previousTotalTime = default;
                this.previousTotalUsedTime = default;
            }

            private ProcessTickData(uint id) : this()
            {
                this._id = id;
            }

            public static ProcessTickData GetOrCreate(uint id)
            {
                return _dict.GetOrAdd(id, (_id) => new ProcessTickData(_id));
            }

            protected override void GenerateObject()
            {
            }

            /// <summary>
            /// The Interlocked exchange lets removal run at most once per instance. After removal,
            /// the next GetOrCreate for that id makes a fresh entry whose zero baseline makes its
            /// first reading 0.
            /// </summary>
            protected override void DestroyObject()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }
                _dict.TryRemove(_id, out _);
            }
        }
    }
}
