using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ElteVo.App.Views
{
    /// <summary>
    /// Draws a frame just outside the recorded region, so the frame itself stays out of the video,
    /// and lets every mouse click through to the windows beneath it.
    /// </summary>
    public class VideoRecordingBorderWindow : Window
    {
        private const double FrameThickness = 3;
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x00000020;
        private const int WsExLayered = 0x00080000;

        private readonly Int32Rect _region;
        private readonly Border _frame;

        public VideoRecordingBorderWindow(Int32Rect region)
        {
            _region = region;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;

            _frame = new Border
            {
                BorderBrush = Brushes.Red,
                BorderThickness = new Thickness(FrameThickness)
            };
            Content = _frame;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The region is in screen pixels; the window is placed in DIPs.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = _region.X / dpi.DpiScaleX - FrameThickness;
            Top = _region.Y / dpi.DpiScaleY - FrameThickness;
            Width = _region.Width / dpi.DpiScaleX + 2 * FrameThickness;
            Height = _region.Height / dpi.DpiScaleY + 2 * FrameThickness;

            var hWnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hWnd, GwlExStyle, GetWindowLong(hWnd, GwlExStyle) | WsExTransparent | WsExLayered);
        }

        public void SetPaused(bool paused)
        {
            _frame.BorderBrush = paused ? Brushes.Orange : Brushes.Red;
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);
    }
}
