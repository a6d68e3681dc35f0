using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ElteVo.Core.Models;
using ElteVo.Core.Services;

namespace ElteVo.App.Services
{
    /// <summary>
    /// Keeps one screenshot window per capture session, matched by session Id, and arranges or
    /// closes them as a group.
    /// </summary>
    public class WindowManagerService : IWindowManagerService
    {
        private readonly List<(CaptureSession Session, Window Window)> _openWindows = new();

        /// <summary>
        /// Set by App.OnStartup once the coordinator exists, since the windows need it.
        /// </summary>
        public Func<CaptureSession, Window>? ScreenshotWindowFactory { get; set; }

        public int OpenWindowCount => _openWindows.Count;

        public void OpenScreenshotWindow(CaptureSession session)
        {
            // A second request for the same session brings the existing window forward instead of
            // creating another.
            var existing = FindWindow(session);
            if (existing != null)
            {
                BringToFront(existing);
                return;
            }

            if (ScreenshotWindowFactory == null)
            {
                throw new InvalidOperationException("ScreenshotWindowFactory must be set before a screenshot window is opened.");
            }

            var window = ScreenshotWindowFactory(session);
            // The entry is added before Show and removed by reference on Closed, so the list holds
            // only windows not yet closed.
            _openWindows.Add((session, window));
            window.Closed += (s, e) => _openWindows.RemoveAll(entry => entry.Window == window);
            window.Show();
        }

        public void CloseAllScreenshotWindows()
        {
            // Close removes the window from the list through Closed, so a copy is iterated; a
            // window whose close is cancelled stays listed.
            foreach (var entry in _openWindows.ToList())
            {
                entry.Window.Close();
            }
        }

        public void CloseSavedScreenshotWindows()
        {
            // ToList takes a snapshot first, because each Close changes _openWindows through the
            // Closed handler.
            foreach (var entry in _openWindows.Where(entry => entry.Session.IsSaved).ToList())
            {
                entry.Window.Close();
            }
        }

        public void TileScreenshotWindows()
        {
            int count = _openWindows.Count;
            if (count == 0)
            {
                return;
            }

            // Columns are the ceiling of the square root, and rows are the ceiling of count over
            // columns. Example: 5 windows give 3 columns and 2 rows, with each cell a third of the
            // work area wide and half of it high.
            int columns = (int)Math.Ceiling(Math.Sqrt(count));
            int rows = (int)Math.Ceiling(count / (double)columns);
            Rect workArea = SystemParameters.WorkArea;
            double cellWidth = workArea.Width / columns;
            double cellHeight = workArea.Height / rows;

            for (int i = 0; i < count; i++)
            {
                var window = _openWindows[i].Window;
                // A minimized or maximized window ignores its position and size, so it is restored
                // first.
                if (window.WindowState != WindowState.Normal)
                {
                    window.WindowState = WindowState.Normal;
                }

                // Windows fill row by row: window i goes in column i % columns and row i /
                // columns.
                window.Left = workArea.Left + (i % columns) * cellWidth;
                window.Top = workArea.Top + (i / columns) * cellHeight;
                window.Width = cellWidth;
                window.Height = cellHeight;
            }
        }

        public void SetAlwaysOnTop(bool alwaysOnTop)
        {
            // Only windows open now are changed. This call does not affect windows opened later.
            foreach (var entry in _openWindows)
            {
                entry.Window.Topmost = alwaysOnTop;
            }
        }

        public void FocusWindow(CaptureSession session)
        {
            var window = FindWindow(session);
            if (window != null)
            {
                BringToFront(window);
            }
        }

        private Window? FindWindow(CaptureSession session)
        {
            foreach (var entry in _openWindows)
            {
                // Matching is by Id, so a different CaptureSession instance with the same Id finds
                // the same window.
                if (entry.Session.Id == session.Id)
                {
                    return entry.Window;
                }
            }
            return null;
        }

        private static void BringToFront(Window window)
        {
            // A minimized window is restored before Activate. A maximized one stays maximized.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
    }
}
