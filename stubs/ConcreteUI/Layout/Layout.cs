// Stand-in for ConcreteUI's layout: each element's edges and size are expressions (layout
// variables) over the page's rectangle, other elements' edges and measured sizes, evaluated by the
// layout engine into the element's bounds.
using System;
using System.Collections.Generic;
using LorriVo.Common.Windows.Structures;
using ConcreteUI.Controls;

namespace ConcreteUI.Layout
{
    public enum LayoutProperty
    {
        Left,
        Top,
        Right,
        Bottom,
        Width,
        Height,
    }

    /// <summary>A value a calculation works out once per layout pass.</summary>
    public interface ICalculationContext
    {
        /// <summary>Whether the calculation needs the page's rectangle.</summary>
        bool DependPageRect { get; }

        /// <summary>The element whose <see cref="DependedProperty"/> is handed to <see cref="DoCalc"/>.</summary>
        UIElement DependedElement { get; }

        LayoutProperty DependedProperty { get; }

        bool TryGetResultIfCalculated(out int value);

        unsafe int DoCalc(Rect* pPageRect, int dependedValue);
    }

    /// <summary>A layout value measured by code (the height of a text, for example).</summary>
    public abstract class AbstractCalculation
    {
        public abstract AbstractCalculation Clone();

        /// <summary>The context of one layout pass; null when there is nothing to measure any more.</summary>
        public abstract ICalculationContext? CreateContext();
    }

    /// <summary>
    /// An expression that gives one edge or size of an element in a layout pass.
    /// </summary>
    public abstract class LayoutVariable
    {
        internal abstract int Compute(LayoutEngine engine);

        public static LayoutVariable PageReference(LayoutProperty property) => new PageVariable(property);

        public static LayoutVariable Fixed(int value) => new FixedVariable(value);

        public static LayoutVariable Min(LayoutVariable a, LayoutVariable b) => new BinaryVariable(a, b, Math.Min);

        public static LayoutVariable Max(LayoutVariable a, LayoutVariable b) => new BinaryVariable(a, b, Math.Max);

        public static LayoutVariable ElementReference(UIElement element, LayoutProperty property) => new ElementVariable(element, property);

        public static LayoutVariable FromCalculation(AbstractCalculation calculation) => new CalculationVariable(calculation);

        public static implicit operator LayoutVariable(long value) => new FixedVariable((int)value);

        public static implicit operator LayoutVariable(AbstractCalculation calculation) => new CalculationVariable(calculation);

        public static LayoutVariable operator +(LayoutVariable a, LayoutVariable b) => new BinaryVariable(a, b, (x, y) => x + y);

        public static LayoutVariable operator -(LayoutVariable a, LayoutVariable b) => new BinaryVariable(a, b, (x, y) => x - y);

        public static LayoutVariable operator *(LayoutVariable a, LayoutVariable b) => new BinaryVariable(a, b, (x, y) => x * y);

        public static LayoutVariable operator /(LayoutVariable a, LayoutVariable b) => new BinaryVariable(a, b, (x, y) => y == 0 ? 0 : x / y);

        private sealed class FixedVariable : LayoutVariable
        {
            private readonly int _value;

            public FixedVariable(int value) => _value = value;

            internal override int Compute(LayoutEngine engine) => _value;
        }

        private sealed class PageVariable : LayoutVariable
        {
            private readonly LayoutProperty _property;

            public PageVariable(LayoutProperty property) => _property = property;

            internal override int Compute(LayoutEngine engine) => LayoutEngine.GetProperty(engine.PageRect, _property);
        }

        private sealed class ElementVariable : LayoutVariable
        {
            private readonly UIElement _element;
            private readonly LayoutProperty _property;

            public ElementVariable(UIElement element, LayoutProperty property)
            {
                _element = element;
                _property = property;
            }

            internal override int Compute(LayoutEngine engine) => engine.GetValue(_element, _property);
        }

        private sealed class BinaryVariable : LayoutVariable
        {
            private readonly LayoutVariable _a;
            private readonly LayoutVariable _b;
            private readonly Func<int, int, int> _operation;

            public BinaryVariable(LayoutVariable a, LayoutVariable b, Func<int, int, int> operation)
            {
                _a = a;
                _b = b;
                _operation = operation;
            }

            internal override int Compute(LayoutEngine engine) => _operation(_a.Compute(engine), _b.Compute(engine));
        }

        private sealed class CalculationVariable : LayoutVariable
        {
            private readonly AbstractCalculation _calculation;

            public CalculationVariable(AbstractCalculation calculation) => _calculation = calculation;

            internal override unsafe int Compute(LayoutEngine engine)
            {
                ICalculationContext? context = _calculation.CreateContext();
                if (context is null)
                    return 0;
                if (context.TryGetResultIfCalculated(out int value))
                    return value;
                int depended = context.DependedElement is null ? 0 : engine.GetValue(context.DependedElement, context.DependedProperty);
                Rect pageRect = engine.PageRect;
                return context.DoCalc(&pageRect, depended);
            }
        }
    }

    /// <summary>
    /// Works out the bounds of elements from their layout variables, against a page rectangle. An
    /// edge without a variable comes from the other edge and the size; a size without one from
    /// both edges, or else the element's current size.
    /// </summary>
    public sealed class LayoutEngine
    {
        private readonly Dictionary<(UIElement, LayoutProperty), int> _values = new Dictionary<(UIElement, LayoutProperty), int>();
        private readonly HashSet<(UIElement, LayoutProperty)> _inProgress = new HashSet<(UIElement, LayoutProperty)>();

        public Rect PageRect { get; private set; }

        internal static int GetProperty(in Rect rect, LayoutProperty property) => property switch
        {
            LayoutProperty.Left => rect.Left,
            LayoutProperty.Top => rect.Top,
            LayoutProperty.Right => rect.Right,
            LayoutProperty.Bottom => rect.Bottom,
            LayoutProperty.Width => rect.Width,
            _ => rect.Height,
        };

        /// <summary>Lays out <paramref name="elements"/> and the children of containers among them.</summary>
        public void RecalculateLayout(in Rect pageRect, IEnumerable<UIElement?>? elements)
        {
            PageRect = pageRect;
            _values.Clear();
            _inProgress.Clear();
            if (elements is null)
                return;
            var all = new List<UIElement>();
            Collect(elements, all);
            var bounds = new Rect[all.Count];
            for (int i = 0; i < all.Count; i++)
            {
                UIElement element = all[i];
                bounds[i] = new Rect(GetValue(element, LayoutProperty.Left), GetValue(element, LayoutProperty.Top),
                    GetValue(element, LayoutProperty.Right), GetValue(element, LayoutProperty.Bottom));
            }
            for (int i = 0; i < all.Count; i++)
                all[i].Bounds = bounds[i];
        }

        /// <summary>Adds the elements and, after each container, its children, to <paramref name="all"/>.</summary>
        internal static void Collect(IEnumerable<UIElement?>? elements, List<UIElement> all)
        {
            if (elements is null)
                return;
            foreach (UIElement? element in elements)
            {
                if (element is null)
                    continue;
                all.Add(element);
                if (element is IContainerElement container)
                    Collect(container.Children, all);
            }
        }

        public int GetValue(UIElement element, LayoutProperty property)
        {
            var key = (element, property);
            if (_values.TryGetValue(key, out int value))
                return value;
            if (!_inProgress.Add(key))
                return GetProperty(element.Bounds, property);
            value = Compute(element, property);
            _inProgress.Remove(key);
            _values[key] = value;
            return value;
        }

        private int Compute(UIElement element, LayoutProperty property)
        {
            LayoutVariable? variable = element.GetLayoutVariable(property);
            if (variable is not null)
                return variable.Compute(this);
            bool horizontal = property == LayoutProperty.Left || property == LayoutProperty.Right || property == LayoutProperty.Width;
            LayoutProperty near = horizontal ? LayoutProperty.Left : LayoutProperty.Top;
            LayoutProperty far = horizontal ? LayoutProperty.Right : LayoutProperty.Bottom;
            LayoutProperty size = horizontal ? LayoutProperty.Width : LayoutProperty.Height;
            bool hasNear = element.GetLayoutVariable(near) is not null;
            bool hasFar = element.GetLayoutVariable(far) is not null;
            if (property == size)
                return hasNear && hasFar ? GetValue(element, far) - GetValue(element, near) : GetProperty(element.Bounds, size);
            if (property == near)
                return hasFar ? GetValue(element, far) - GetValue(element, size) : GetProperty(element.Bounds, near);
            return GetValue(element, near) + GetValue(element, size);
        }
    }
}

namespace ConcreteUI.Layout
{
    /// <summary>
    /// An element's edge or size as a property: read, it gives the value of the last layout; set,
    /// it gives the expression the layout works it out from.
    /// </summary>
    public readonly struct LayoutBinding
    {
        private readonly int _value;

        private LayoutBinding(int value, LayoutVariable? variable)
        {
            _value = value;
            Variable = variable;
        }

        /// <summary>The expression set (null when the binding is a value read).</summary>
        public LayoutVariable? Variable { get; }

        internal static LayoutBinding FromValue(int value) => new LayoutBinding(value, null);

        public static implicit operator int(LayoutBinding binding) => binding._value;

        public static implicit operator LayoutBinding(LayoutVariable? variable) => new LayoutBinding(0, variable);

        public static implicit operator LayoutBinding(long value) => new LayoutBinding((int)value, LayoutVariable.Fixed((int)value));

        public override string ToString() => _value.ToString();
    }

    /// <summary>The page's edges and size, for layouts.</summary>
    public static class PageReference
    {
        public static LayoutVariable Left => LayoutVariable.PageReference(LayoutProperty.Left);

        public static LayoutVariable Top => LayoutVariable.PageReference(LayoutProperty.Top);

        public static LayoutVariable Right => LayoutVariable.PageReference(LayoutProperty.Right);

        public static LayoutVariable Bottom => LayoutVariable.PageReference(LayoutProperty.Bottom);

        public static LayoutVariable Width => LayoutVariable.PageReference(LayoutProperty.Width);

        public static LayoutVariable Height => LayoutVariable.PageReference(LayoutProperty.Height);
    }
}
