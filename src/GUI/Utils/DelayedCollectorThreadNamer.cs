/*
 * Provides one shared instance of a delayed-collecting object. Its generate step drops a reference
 * straight away, and its destroy step copies the calling thread's managed name into its Win32
 * thread name.
 */
using System.Threading;
using LorriVo.Common.Native;
using LorriVo.Common.Windows.Helpers;

namespace LorriVo.Windows.GUI.Utils
{
    internal sealed class DelayedCollectorThreadNamer : DelayedCollectingObject
    {
        private static readonly DelayedCollectorThreadNamer _instance = new DelayedCollectorThreadNamer();

        public static DelayedCollectorThreadNamer Instance { get => _instance; }

        protected override void DestroyObject()
        {
            ThreadHelper.SetCurrentThreadNameInWin32(Thread.CurrentThread.Name);
        }

        protected override void GenerateObject()
        {
            RemoveRef();
        }
    }
}
