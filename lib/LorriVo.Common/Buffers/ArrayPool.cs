namespace LorriVo.Common.Buffers
{
    /// <summary>
    /// A pool of arrays; <see cref="Shared"/> hands on to System.Buffers' shared pool.
    /// </summary>
    public abstract class ArrayPool<T>
    {
        public static ArrayPool<T> Shared { get; } = new SharedArrayPool();

        public abstract T[] Rent(int minimumLength);

        public abstract void Return(T[] array, bool clearArray = false);

        private sealed class SharedArrayPool : ArrayPool<T>
        {
            public override T[] Rent(int minimumLength) => System.Buffers.ArrayPool<T>.Shared.Rent(minimumLength);

            public override void Return(T[] array, bool clearArray = false) => System.Buffers.ArrayPool<T>.Shared.Return(array, clearArray);
        }
    }
}
