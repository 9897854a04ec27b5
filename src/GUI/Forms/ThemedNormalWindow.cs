/*
 * A WinForms base window that paints itself and its whole child-control tree in the app's light or
 * dark colors. Theming runs when the native handle is created and again on every app-wide theme
 * change; changes raised off the UI thread are marshalled onto it. Closing the window unhooks all
 * three handlers. ApplyTheme sets the form's colors and, by OS version, the title-bar mode and
 * backdrop, then copies the colors down the control tree.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.NativeHelpers;

namespace LorriVo.Windows.GUI.Forms {
    class ThemedNormalWindow : Form {
        /// <summary>
        /// Created once, so that repeated cross-thread theme changes pass the same delegate to
        /// Invoke.
        /// </summary>
        private Action? ApplyThemeAction;
        public ThemedNormalWindow() {
            if (!DesignMode) {
                HandleCreated += Window_HandleCreated;
                FormClosing += Window_FormClosing;
                Program.ThemeChanging += Program_ThemeChanging;
            }
            // Layout scales relative to 96 DPI, so at 144 DPI sizes grow by 1.5.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = StaticResources.WinFormsPreferredFont;
        }
        private void Window_HandleCreated(object? sender, EventArgs e) {
            ApplyTheme();
        }
        private void Window_FormClosing(object? sender, FormClosingEventArgs e) {
            // The static Program event holds a reference to this window until it is removed here.
            Program.ThemeChanging -= Program_ThemeChanging;
            HandleCreated -= Window_HandleCreated;
            FormClosing -= Window_FormClosing;
        }
        private void Program_ThemeChanging(object? sender, EventArgs e) {
            // The event may be raised on a worker thread. Invoke blocks until ApplyTheme has
            // finished on the UI thread.
            if (InvokeRequired) {
                ApplyThemeAction ??= ApplyTheme;
                Invoke(ApplyThemeAction);
            } else {
                ApplyTheme();
            }
        }
        private unsafe void ApplyTheme() {
            Font = StaticResources.WinFormsPreferredFont;
            if (StaticResources.isDarkTheme) {
                BackColor = Color.Black;
                ForeColor = Color.White;
            } else {
                BackColor = StaticResources.appInnerGDI;
                ForeColor = Color.Black;
            }
            OS currentOS = Program.CurrentOS;
            // The native calls need a handle. Before one exists only colors change, and
            // HandleCreated runs this method again later.
            if (IsHandleCreated) {
                nint hwnd = Handle;
                if (StaticResources.isDarkTheme) {
                    switch (currentOS) {
                        // Enables Mica and extends the frame over the entire client area (margins
                        // of -1), then falls through to set the dark title bar.
                        case OS.Windows_11_After: {
                            FluentHandler.EnableMicaBackdrop(hwnd);
                            Margins margins = new(-1);
                            DWMAPI.DwmExtendFrameIntoClientArea(hwnd, &margins);
                            goto case OS.Windows_11_21H2;
                        }
                        case OS.Windows_11_21H2: {
                            FluentHandler.SetDarkThemeInWin11(hwnd, true);
                            break;
                        }
                        case OS.Windows_10_19H1: {
                            FluentHandler.SetDarkThemeInWin10_19H1(hwnd, true);
                            break;
                        }
                    }
                } else {
                    switch (currentOS) {
                        // Removes the backdrop and resets the margins to zero before the shared
                        // Windows 11 call.
                        case OS.Windows_11_After: {
                            FluentHandler.DisableBackdrop(hwnd);
                            Margins margins = new();
                            DWMAPI.DwmExtendFrameIntoClientArea(hwnd, &margins);
                            goto case OS.Windows_11_21H2;
                        }
                        case OS.Windows_11_21H2: {
                            FluentHandler.SetDarkThemeInWin11(hwnd, false);
                            break;
                        }
                        case OS.Windows_10_19H1: {
                            FluentHandler.SetDarkThemeInWin10_19H1(hwnd, false);
                            break;
                        }
                    }
                }
            }
            // Relies on the OS enum order: values at or above Windows_10_19H1 also get the
            // per-control dark-mode call.
            ReclusiveApplyTheme(Controls, currentOS >= OS.Windows_10_19H1);
        }
        private void ReclusiveApplyTheme(Control.ControlCollection controls, bool needApplyDarkThemeAPI) {
            foreach (Control control in controls) {
                control.Font = StaticResources.WinFormsPreferredFont;
                // Controls with a fully transparent back color (alpha 0) keep it; all others take
                // the form's color.
                if (control.BackColor.A > 0) {
                    control.BackColor = BackColor;
                }
                control.ForeColor = ForeColor;
                if (needApplyDarkThemeAPI) {
                    // Reading Handle creates the child's native window if it has none yet.
                    FluentHandler.SetDarkThemeInWin10_19H1(control.Handle, StaticResources.isDarkTheme);
                }
                Control.ControlCollection subItems = control.Controls;
                if (subItems.Count > 0) {
                    // Recurses depth-first, so nested containers get the same treatment.
                    ReclusiveApplyTheme(subItems, needApplyDarkThemeAPI);
                }
            }
        }
    }
}
