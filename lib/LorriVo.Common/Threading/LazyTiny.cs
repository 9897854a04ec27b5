using System;
using System.Threading;

namespace LorriVo.Common.Threading
{
    /// <summary>
    /// A small lazy value: <see cref="Value"/> creates it once; <see cref="GetValueDirectly"/> gives
    /// it only when it has been created, and the default otherwise.
    /// </summary>
    public sealed class LazyTiny<T>
    {
        private readonly LazyThreadSafetyMode _mode;
        private Func<T>? _factory;
        private T _value = default!;
        private volatile bool _created;

        public LazyTiny(Func<T> factory) : this(factory, LazyThreadSafetyMode.ExecutionAndPublication) { }

        /// <summary>With <paramref name="isThreadSafe"/>, one thread creates the value; without, the
        /// value is created with no locking.</summary>
        public LazyTiny(Func<T> factory, bool isThreadSafe) : this(factory, isThreadSafe ? LazyThreadSafetyMode.ExecutionAndPublication : LazyThreadSafetyMode.None) { }

        public LazyTiny(Func<T> factory, LazyThreadSafetyMode mode)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _mode = mode;
        }

        public bool IsValueCreated => _created;

        public T Value
        {
            get
            {
                if (_created)
                    return _value;
                switch (_mode)
                {
                    case LazyThreadSafetyMode.ExecutionAndPublication:
                        lock (this)
                        {
                            if (!_created)
                                Publish(_factory!());
                        }
                        break;
                    case LazyThreadSafetyMode.PublicationOnly:
                        Func<T>? factory = _factory;
                        T value = factory is null ? _value : factory();
                        lock (this)
                        {
                            if (!_created)
                                Publish(value);
                        }
                        break;
                    default:
                        Publish(_factory!());
                        break;
                }
                return _value;
            }
        }

        private void Publish(T value)
        {
            _value = value;
            _created = true;
            _factory = null;
        }

        public T GetValueDirectly() => _created ? _value : default!;
    }

    /// <summary>
    /// A lazy reference: the first <see cref="Value"/> creates it (a racing creation loses and is
    /// dropped); <see cref="GetValueDirectly"/> gives it only once created, null otherwise.
    /// </summary>
    public sealed class LazyTinyRef<T> where T : class
    {
        private Func<T>? _factory;
        private T? _value;

        public LazyTinyRef(Func<T> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public T Value
        {
            get
            {
                T? value = Volatile.Read(ref _value);
                if (value is not null)
                    return value;
                Func<T>? factory = _factory;
                if (factory is null)
                    return Volatile.Read(ref _value)!;
                value = factory();
                T? original = Interlocked.CompareExchange(ref _value, value, null);
                _factory = null;
                return original ?? value;
            }
        }

        public T? GetValueDirectly() => Volatile.Read(ref _value);
    }
}
