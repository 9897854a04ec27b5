using System;
using System.Collections.Generic;
using System.Threading;

namespace LorriVo.Common.Native
{
    /// <summary>
    /// A reference-counted object: the first <see cref="AddRef"/> calls <see cref="GenerateObject"/>;
    /// when the count falls to zero, <see cref="DestroyObject"/> runs a while later on the shared
    /// collector thread, unless a new reference was taken in the meantime.
    /// </summary>
    public abstract class DelayedCollectingObject
    {
        /// <summary>How long an object stays after its last reference is removed.</summary>
        public static readonly TimeSpan CollectDelay = TimeSpan.FromSeconds(30);

        private static readonly Queue<(DelayedCollectingObject Target, int Release, DateTime DueTime)> _queue = new Queue<(DelayedCollectingObject, int, DateTime)>();
        private static Thread? _collectorThread;

        private readonly object _syncLock = new object();
        private int _refCount;
        private int _release;
        private bool _generated;

        public int ReferenceCount => Volatile.Read(ref _refCount);

        public void AddRef()
        {
            if (Interlocked.Increment(ref _refCount) != 1)
                return;
            lock (_syncLock)
            {
                if (_generated)
                    return;
                _generated = true;
                GenerateObject();
            }
        }

        public void RemoveRef()
        {
            int count = Interlocked.Decrement(ref _refCount);
            if (count < 0)
            {
                Interlocked.Increment(ref _refCount);
                throw new InvalidOperationException("RemoveRef was called more often than AddRef.");
            }
            if (count == 0)
                Schedule(this, Interlocked.Increment(ref _release));
        }

        protected abstract void GenerateObject();

        protected abstract void DestroyObject();

        /// <summary>Destroys the object unless it was referenced again after the release that
        /// scheduled this call.</summary>
        private void TryDestroy(int release)
        {
            lock (_syncLock)
            {
                if (!_generated || Volatile.Read(ref _refCount) != 0 || Volatile.Read(ref _release) != release)
                    return;
                _generated = false;
                DestroyObject();
            }
        }

        private static void Schedule(DelayedCollectingObject target, int release)
        {
            lock (_queue)
            {
                _queue.Enqueue((target, release, DateTime.UtcNow + CollectDelay));
                if (_collectorThread is null)
                {
                    _collectorThread = new Thread(CollectorLoop) { IsBackground = true, Name = "Delayed Collector Thread" };
                    _collectorThread.Start();
                }
                Monitor.Pulse(_queue);
            }
        }

        private static void CollectorLoop()
        {
            while (true)
            {
                DelayedCollectingObject target;
                int release;
                lock (_queue)
                {
                    while (_queue.Count == 0)
                        Monitor.Wait(_queue);
                    TimeSpan wait = _queue.Peek().DueTime - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                    {
                        Monitor.Wait(_queue, wait);
                        continue;
                    }
                    (target, release, _) = _queue.Dequeue();
                }
                try
                {
                    target.TryDestroy(release);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Runs a full garbage collection a while after its last reference is removed.
    /// </summary>
    public sealed class DelayedGCCaller : DelayedCollectingObject
    {
        protected override void GenerateObject()
        {
        }

        protected override void DestroyObject()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
