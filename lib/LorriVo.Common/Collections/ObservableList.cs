/*
 * Lets listeners veto changes to a list. Before each add or remove, the matching event receives an
 * args object holding the item, and a handler that sets Cancel stops that one change. The items
 * live in an UnwrappableList, whose struct enumerator is handed out directly. GetUnderlyingList
 * exposes that list, and changes made through it raise no events.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LorriVo.Common.Collections
{
    /// <summary>
    /// Raised before an item enters or leaves an <see cref="ObservableList{T}"/>; setting
    /// <see cref="Cancel"/> keeps the list as it is.
    /// </summary>
    public sealed class BeforeListAddOrRemoveEventArgs<T> : EventArgs
    {
        public BeforeListAddOrRemoveEventArgs(T item) => Item = item;

        public T Item { get; }

        public bool Cancel { get; set; }
    }

    public delegate void BeforeListAddOrRemoveEventHandler<T>(object sender, BeforeListAddOrRemoveEventArgs<T> e);

    /// <summary>
    /// A list that asks its listeners before each item is added or removed.
    /// </summary>
    public sealed class ObservableList<T> : IEnumerable<T>
    {
        private readonly UnwrappableList<T> _list = new UnwrappableList<T>();

        public event BeforeListAddOrRemoveEventHandler<T>? BeforeAdd;
        public event BeforeListAddOrRemoveEventHandler<T>? BeforeRemove;

        public int Count => _list.Count;

        public IList<T> GetUnderlyingList() => _list;

        /// <summary>
        /// With no handler the change goes ahead. When several handlers are attached they share one
        /// args object, so the last write to Cancel decides.
        /// </summary>
        private bool Ask(BeforeListAddOrRemoveEventHandler<T>? handler, T item)
        {
            if (handler is null)
                return true;
            var args = new BeforeListAddOrRemoveEventArgs<T>(item);
            handler(this, args);
            return !args.Cancel;
        }

        public void Add(T item)
        {
            if (Ask(BeforeAdd, item))
                _list.Add(item);
        }

        /// <summary>
        /// Each item is asked about on its own, so a cancel skips only that item and the rest are
        /// still added.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }

        public bool Remove(T item)
        {
            // Listeners are asked only about items that are present. An absent item returns false
            // without raising BeforeRemove.
            if (!_list.Contains(item) || !Ask(BeforeRemove, item))
                return false;
            return _list.Remove(item);
        }

        public UnwrappableList<T>.Enumerator GetEnumerator() => _list.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
