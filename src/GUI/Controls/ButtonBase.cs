/*
 * Tracks a clickable control's pointer state across mouse move, down and up events, calling Update
 * when the visible state may change and raising Click on release. Hover comes from whether the
 * pointer lies inside _bounds. A press starts on mouse down, and Click fires only if the state is
 * still Pressed at mouse up. A disabled button ignores presses and falls back to Default.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using LorriVo.Windows.GUI.Utils;

namespace LorriVo.Windows.GUI.Controls
{
    internal abstract class ButtonBase : UIElement, IMouseEvents
    {
        private ButtonPressState pressState;
        /// <summary>
        /// Remembers the last inside/outside result so OnMouseMove redraws only when that result
        /// flips, not on every move.
        /// </summary>
        private bool previousMouseEnterState;

        protected ButtonPressState PressState => pressState;

        public bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    Update();
                }
            }
        }
        private bool enabled = true;
        public event MouseInteractEventHandler Click;

        public ButtonBase(IRenderer renderer) : base(renderer)
        {
            pressState = ButtonPressState.Default;
            previousMouseEnterState = false;
        }


        public override void OnSizeChanged() => Update();

        public void OnMouseDown(in MouseInteractEventArgs args)
        {
            // No bounds check is made here; any mouse down received while enabled marks the button
            // Pressed.
            if (enabled == false)
                return;
            pressState = ButtonPressState.Pressed;
            Update();
        }

        public void OnMouseMove(in MouseInteractEventArgs args)
        {
            bool mouseEnter;
            if (enabled)
            {
                Rectangle bounds = _bounds;
                ref readonly PointF pos = ref args.Location;
                // Half-open test: with X=10 and width 20, points 10 ≤ x < 30 count as inside, so
                // x=30 is outside.
                mouseEnter = bounds.X <= pos.X && pos.X < bounds.Right && bounds.Y <= pos.Y && pos.Y < bounds.Bottom;
            }
            else
                mouseEnter = false;
            if (mouseEnter)
            {
                // Only Default is promoted, so a Pressed state survives moves within the bounds,
                // while leaving the bounds resets it and cancels the pending click.
                if (pressState == ButtonPressState.Default)
                    pressState = ButtonPressState.Hovered;
            }
            else
                pressState = ButtonPressState.Default;
            if (previousMouseEnterState ^ mouseEnter)
            {
                previousMouseEnterState = mouseEnter;
                Update();
            }
        }

        public void OnMouseUp(in MouseInteractEventArgs args)
        {
            if (enabled)
            {
                // Saved before pressState is overwritten below, because the click decision depends
                // on whether the press was still active.
                ButtonPressState buttonPressState = pressState;
                Rectangle bounds = _bounds;
                ref readonly PointF pos = ref args.Location;
                if (bounds.X <= pos.X && pos.X < bounds.Right && bounds.Y <= pos.Y && pos.Y < bounds.Bottom)
                    pressState = ButtonPressState.Hovered;
                else
                    pressState = ButtonPressState.Default;
                // Redraw happens before Click handlers run.
                Update();
                if (buttonPressState == ButtonPressState.Pressed)
                    OnClick(in args);
            }
            else if (pressState != ButtonPressState.Default)
            {
                // Disabled buttons only clear leftover hover or press state and never raise Click.
                pressState = ButtonPressState.Default;
                Update();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void OnClick(in MouseInteractEventArgs args) => Click?.Invoke(this, in args);

        void IMouseEvents.OnMouseMove(in MouseInteractEventArgs args) => OnMouseMove(in args);
        void IMouseEvents.OnMouseDown(in MouseInteractEventArgs args) => OnMouseDown(in args);
        void IMouseEvents.OnMouseUp(in MouseInteractEventArgs args) => OnMouseUp(in args);

        protected enum ButtonPressState
        {
            Default,
            Hovered,
            Pressed
        }
    }
}
