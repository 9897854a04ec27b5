// Part of the ConcreteUI stand-in: themes and drawing for a group of elements.
using System.Collections.Generic;
using ConcreteUI.Graphics;
using ConcreteUI.Theme;

namespace ConcreteUI.Controls
{
    public static class UIElementHelper
    {
        public static void ApplyTheme(IThemeResourceProvider provider, IEnumerable<UIElement?>? elements)
        {
            if (elements is null)
                return;
            foreach (UIElement? element in elements)
                element?.ApplyTheme(provider);
        }

        /// <summary>Themes the first <paramref name="count"/> elements; empty slots are passed over.</summary>
        public static void ApplyTheme(IThemeResourceProvider provider, UIElement?[]? elements, int count)
        {
            if (elements is null)
                return;
            for (int i = 0; i < count; i++)
                elements[i]?.ApplyTheme(provider);
        }

        /// <summary>Draws the elements that asked to be drawn again, or all of them with <paramref name="force"/>.</summary>
        public static void RenderElements(DirtyAreaCollector collector, IEnumerable<UIElement?>? elements, bool force)
        {
            if (elements is null)
                return;
            foreach (UIElement? element in elements)
            {
                if (element is null)
                    continue;
                if (force || element.NeedRefresh)
                    element.Render(collector);
                // A container's children are drawn after it, over it.
                if (element is IContainerElement container)
                    RenderElements(collector, container.Children, force);
            }
        }
    }
}
