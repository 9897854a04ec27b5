using System;
using System.Collections.Generic;
using System.Threading;

namespace LorriVo.Common.Helpers
{
    public static class DisposeHelper
    {
        /// <summary>Puts <paramref name="value"/> in <paramref name="location"/> and disposes what was there.</summary>
        public static void SwapDispose<T>(ref T location, T value) where T : IDisposable?
        {
            T old = location;
            location = value;
            if (old is not null && !ReferenceEquals(old, value))
                old.Dispose();
        }

        /// <summary>The same as <see cref="SwapDispose{T}(ref T, T)"/>, with an atomic exchange.</summary>
        public static void SwapDisposeInterlocked<T>(ref T? location, T? value) where T : class, IDisposable
        {
            T? old = Interlocked.Exchange(ref location, value);
            if (old is not null && !ReferenceEquals(old, value))
                old.Dispose();
        }

        /// <summary>The same as <see cref="SwapDispose{T}(ref T, T)"/>, for a value that may or may not be disposable.</summary>
        public static void SwapDisposeWeak<T>(ref T location, T value)
        {
            T old = location;
            location = value;
            if (old is IDisposable disposable && !ReferenceEquals(old, value))
                disposable.Dispose();
        }

        /// <summary>Disposes <paramref name="value"/> when <paramref name="location"/> already holds
        /// something, and stores it otherwise.</summary>
        public static void NullSwapOrDispose<T>(ref T? location, T? value) where T : class, IDisposable
        {
            if (Interlocked.CompareExchange(ref location, value, null) is not null)
                value?.Dispose();
        }

        public static void DisposeAll<T>(IEnumerable<T?> values) where T : IDisposable
        {
            foreach (T? value in values)
                value?.Dispose();
        }

        public static void DisposeAllWeak<T>(IEnumerable<T> values)
        {
            foreach (T value in values)
                (value as IDisposable)?.Dispose();
        }
    }
}
