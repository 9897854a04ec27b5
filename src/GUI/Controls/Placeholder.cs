/*
 * A container element that draws nothing itself and holds a list of child elements. Adding a child
 * passes through the list's BeforeAdd event, which makes this container the child's Parent and
 * rejects a child that already has a parent; removal clears Parent again. Theme changes are
 * forwarded to each child. Dispose(true) disposes every child that implements IDisposable and then
 * empties the list.
 */
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native;
using ConcreteUI.Graphics.Native.Direct2D;
using ConcreteUI.Theme;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;

namespace LorriVo.Windows.GUI.Controls
{
    internal sealed class Placeholder : UIElement, IContainerElement, IDisposable
    {
        private readonly ObservableList<UIElement> _children;

        private bool _disposed = false;

        public Placeholder(IRenderer renderer) : base(renderer, string.Empty)
        {
            this._children = new ObservableList<UIElement>();
            // Every add, single or ranged, goes through this handler, which is where parent
            // ownership is set.
            this._children.BeforeAdd += this.Children_BeforeAdded;
        }

        public IReadOnlyCollection<UIElement> Children => this._children.GetUnderlyingList().AsReadOnlyList();

        public UIElement FirstChild
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var children = _children.GetUnderlyingList();
                if (children.Count > 0)
                    return children[0];
                return default;
            }
        }

        public UIElement LastChild
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                UIElement result = default;
                var children = _children.GetUnderlyingList();
                int length = children.Count;
                if (length > 0)
                    return children[length - 1];
                return result;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddChild(UIElement element) => this._children.Add(element);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddChildren(params UIElement[] elements) => this._children.AddRange(elements);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddChildren(IEnumerable<UIElement> elements) => this._children.AddRange(elements);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveChild(UIElement element)
        {
            // Parent is cleared only when it still points here, so a null element or one owned
            // elsewhere keeps its Parent unchanged.
            this._children.Remove(element);
            // An element enters the list only once, so after removal it no longer belongs here.
            if (ReferenceEquals(element?.Parent, this))
                element.Parent = null;
        }

        private void Children_BeforeAdded(object sender, BeforeListAddOrRemoveEventArgs<UIElement> e)
        {
            var element = e.Item;
            // An element without a parent is claimed here. One that already has a parent has the
            // add cancelled and an exception thrown, so the element cannot sit in two containers.
            if (element.Parent is null)
                element.Parent = this;
            else
            {
                e.Cancel = true;
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Only the refresh flag is reset; no children are drawn from here.
        /// </summary>
        public override void Render(DirtyAreaCollector collector) => this.ResetNeedRefreshFlag();

        /// <summary>
        /// The child argument is not used: the placeholder's own background is drawn into the given
        /// context.
        /// </summary>
        public void RenderChildBackground(UIElement child, D2D1DeviceContext context) => base.RenderBackground(context);

        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            foreach (var child in this._children)
                child.ApplyTheme(provider);
        }

        protected override bool RenderCore(DirtyAreaCollector collector) => true;

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, including a later finalizer run, do nothing.
            if (this._disposed)
                return;
            this._disposed = true;

            var array = _children.GetUnderlyingList();

            // Children are disposed only on an explicit Dispose. On the finalizer path the list is
            // just cleared.
            if (disposing)
            {
                int count = array.Count;
                // The raw array can be longer than the list, so the loop stops at the count read
                // earlier instead of at the array length.
                if(array is UnwrappableList<UIElement> unwrappable)
                {
                    var values = unwrappable.Unwrap();
                    for (int i = 0; i < count; ++i)
                    {
                        var element = values[i];
                        (element as IDisposable)?.Dispose();
                    }
                }
                else
                {
                    foreach (var element in array)
                    {
                        (element as IDisposable)?.Dispose();
                    }
                }
            }

            array.Clear();
        }

        ~Placeholder() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
