/*
 * A WPF popup that finds its host window the first time it opens and relays that window's move,
 * resize and deactivate events through OnUpdate. Subscribers can then reposition or hide the
 * popup. On every open it also drops its own native window out of the topmost band with
 * SetWindowPos, so other programs can cover it. ClickOutside simply closes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace EvleVo
{
    /// <summary>
    /// A popup that stays over its own window but not over other programs. OnUpdate is raised
    /// when that window moves, resizes or is deactivated.
    /// </summary>
    public class NonTopmostPopup : Popup
    {
        /// <summary>
        /// Win32 insert-after value that puts the window above all non-topmost windows but below
        /// topmost ones. The flags keep its size, position and activation unchanged.
        /// </summary>
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        private Window hostWindow;

        public event Action OnUpdate;

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // The host is looked up only once and its handlers stay attached. A reopen therefore
            // does not subscribe again, and each event raises OnUpdate once.
            if (hostWindow == null)
            {
                // Uses the placement target when one is set, otherwise the popup itself. If no
                // window is found, OnUpdate is never raised.
                hostWindow = Window.GetWindow(PlacementTarget ?? this);
                if (hostWindow != null)
                {
                    hostWindow.LocationChanged += RaiseUpdate;
                    hostWindow.SizeChanged += RaiseUpdate;
                    hostWindow.Deactivated += RaiseUpdate;
                }
            }
            // The child's presentation source is the popup's own HwndSource, which exists once the
            // popup is open. Without a child, the window stays as WPF made it.
            if (Child != null && PresentationSource.FromVisual(Child) is HwndSource source)
            {
                SetWindowPos(source.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            }
        }

        private void RaiseUpdate(object sender, EventArgs e)
        {
            OnUpdate?.Invoke();
        }

        public void ClickOutside()
        {
            IsOpen = false;
        }
    }
}
