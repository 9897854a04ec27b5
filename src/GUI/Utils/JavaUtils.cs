/*
 * Runs a Java executable with -XshowSettings:properties -version and collects the "key = value"
 * lines it prints into a dictionary. GetJavaInfoAsync polls the process for exit while reading
 * standard output and standard error in parallel through WaitAndReadStreamAsync. When a line read
 * times out, the still-pending task is handed back so the next round resumes it instead of
 * starting a second read. Each completed line goes to ProcessMessage, which splits it at the first
 * '=' and adds the trimmed pair under a lock. After at most ten polling rounds, the process is
 * terminated and both streams are drained without time limits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using LorriVo.Common.Buffers;
using LorriVo.Common.IO;
using LorriVo.Common.Text;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.GUI.Utils {
    internal static class JavaUtils {
        public static async Task<Dictionary<string, string>> GetJavaInfoAsync(string javaPath) {
            using Win32NativeProcess process = Win32NativeProcess.Create(javaPath, "-XshowSettings:properties -version", null, Encoding.UTF8, true);
            // Returns null when the process cannot be created; otherwise it returns a dictionary,
            // which may be empty.
            if (process is null)
                return null;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            IStreamReader outReader = process.Out, errorReader = process.Error;
            Task<StringBase>[] workingTasks = null;
            // Up to ten rounds, each waiting up to 250 ms for exit, bound the polling phase at
            // roughly 2.5 s of exit waits plus read time.
            for (int i = 0; i < 10; i++) {
                if (await process.WaitForExitAsync(250))
                    break;
                // workingTasks holds, for each stream (index 0 output, 1 error), a line read that
                // timed out in the previous round, or null.
                if (workingTasks != null) {
                    bool hasData = true;
                    // Each leftover read gets another 50 ms. A read that finished is cleared and
                    // its line is processed.
                    for (int j = 0; j < 2; j++) {
                        Task<StringBase> currentWorkingTask = workingTasks[j];
                        if (currentWorkingTask is null)
                            continue;
                        (StringBase str, bool success) = await WaitAndGetAsync(currentWorkingTask, 50);
                        if (success) {
                            workingTasks[j] = null;
                            if (!StringBase.IsNullOrEmpty(str))
                                ProcessMessage(dict, str);
                        } else
                            hasData = false;
                    }
                    // If any read is still pending, no new reads start this round, so a stream
                    // never has two reads outstanding at once.
                    if (!hasData)
                        continue;
                }
                // Both readers run concurrently. Each reads lines until one takes longer than 50
                // ms or a null or empty line arrives, and the returned pending tasks become the
                // next round's workingTasks.
                workingTasks = await Task.WhenAll(WaitAndReadStreamAsync(dict, outReader, 50), WaitAndReadStreamAsync(dict, errorReader, 50));
            }
            // Reached both after the process exits and after the tenth round. The process is
            // stopped and awaited before the final draining.
            process.Terminate();
            await process.WaitForExitAsync();
            if (!(workingTasks is null)) {
                for (int i = 0; i < 2; i++) {
                    Task<StringBase> currentWorkingTask = workingTasks[i];
                    if (currentWorkingTask is null)
                        continue;
                    // Leftover reads are awaited without a time limit so their lines are still
                    // recorded.
                    StringBase str = await currentWorkingTask.ConfigureAwait(false);
                    if (!StringBase.IsNullOrEmpty(str))
                        ProcessMessage(dict, str);
                }
            }
            // A waitTime of -1 makes each reader wait for every line until a null or empty one
            // ends it.
            await Task.WhenAll(WaitAndReadStreamAsync(dict, outReader, -1), WaitAndReadStreamAsync(dict, errorReader, -1));
            return dict;
        }

        /// <summary>
        /// Returns the pending read task when a line does not arrive within waitTime, or null once
        /// a null or empty line is read. Note that an empty line also ends the loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static async Task<Task<StringBase>> WaitAndReadStreamAsync(Dictionary<string, string> dict, IStreamReader reader, int waitTime) {
            while (true) {
                Task<StringBase> workingTask = reader.ReadLineAsStringBaseAsync();
                (StringBase str, bool success) = await WaitAndGetAsync(workingTask, waitTime);
                if (!success)
                    return workingTask;
                if (StringBase.IsNullOrEmpty(str))
                    return null;
                ProcessMessage(dict, str);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe static void ProcessMessage(Dictionary<string, string> dict, StringBase str) {
            int strLen = str.Length, splitIndex = str.IndexOf('=');
            // A splitIndex of -1 (no '=') or 0 (empty key) skips the line. For "a.b = c", the key
            // is "a.b" and the value is "c". Any later '=' stays in the value.
            if (splitIndex <= 0 || splitIndex >= strLen)
                return;
            ArrayPool<char> bufferPool = ArrayPool<char>.Shared;
            // The rented array may be longer than strLen, so the span below is cut to strLen.
            char[] buffer = bufferPool.Rent(strLen);
            try {
                fixed (char* localPtr = buffer) {
                    str.CopyTo(localPtr, 0, strLen);
                }
                ReadOnlySpan<char> span = buffer.AsSpan().Slice(0, strLen), nameSpan = span.Slice(0, splitIndex), valueSpan = span.Slice(splitIndex + 1);
                // The lock is needed because the two stream readers can call this concurrently.
                // Dictionary.Add throws if a key is already present.
                lock (dict)
                    dict.Add(nameSpan.Trim().ToString(), valueSpan.Trim().ToString());
            } finally {
                bufferPool.Return(buffer);
            }
        }
        /// <summary>
        /// With waitTime -1, waits without limit. Otherwise the task races a Task.Delay, and on
        /// timeout it returns (default, false) while the task keeps running so the caller can wait
        /// on it again.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static async ValueTask<(T, bool)> WaitAndGetAsync<T>(Task<T> task, int waitTime) {
            if (waitTime == -1) {
                T result = await task.ConfigureAwait(false);
                return (result, true);
            }
            Task waitingTask = Task.Delay(waitTime);
            if ((await Task.WhenAny(task, waitingTask).ConfigureAwait(false)).Equals(waitingTask)) {
                return (default, false);
            }
            // Result is read only after WhenAny shows the task has completed, so it does not
            // block.
            return (task.Result, true);
        }
    }
}
