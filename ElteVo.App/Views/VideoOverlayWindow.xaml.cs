/*
 * Shows a screenshot of one monitor full-screen and lets the user drag out the area to record.
 * While the mouse moves, the selection rectangle is kept in WPF units and mirrored into the
 * border, the selection geometry and a size label. Enter, a double-click inside the selection, or
 * a release counted as a double-click starts recording, and Escape cancels through the
 * coordinator. Starting converts the selection to physical screen pixels, opens the recording
 * control panel for that region, and closes every overlay the coordinator has registered.
 */
using ElteVo.Core;
using ElteVo.Capture;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;

namespace ElteVo.App.Views
{
    public partial class VideoOverlayWindow : Window
    {
        private readonly AppCoordinator _coordinator;
        private Point _startPoint;
        private bool _isDragging;
        private Rect _selectionRect;
        private BitmapSource? _fullScreenBmp;
        /// <summary>
        /// Screen bounds are physical pixels, which is why they are divided or multiplied by the
        /// DPI scale wherever they meet WPF units.
        /// </summary>
        private readonly WinForms.Screen _screen;

        public bool WasMainWindowVisible { get; set; }

        public VideoOverlayWindow(AppCoordinator coordinator, WinForms.Screen screen, BitmapSource? screenBmp)
        {
            InitializeComponent();
            _coordinator = coordinator;
            _screen     = screen;
            _fullScreenBmp = screenBmp;
            // Registering lets the coordinator hide or close this overlay together with the
            // overlays on other screens.
            _coordinator.RegisterOverlay(this);

            // These first values are raw pixels; Window_Loaded replaces them once the DPI of the
            // monitor the window landed on is known.
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left   = _screen.Bounds.Left;
            this.Top    = _screen.Bounds.Top;
            this.Width  = _screen.Bounds.Width;
            this.Height = _screen.Bounds.Height;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Example: a 2560x1440 monitor at 150% scale gives a window of about 1706.67 x 960
                // units.
                var dpi = VisualTreeHelper.GetDpi(this);
                double dpiX = dpi.DpiScaleX;
                double dpiY = dpi.DpiScaleY;

                this.Left   = _screen.Bounds.Left   / dpiX;
                this.Top    = _screen.Bounds.Top    / dpiY;
                this.Width  = _screen.Bounds.Width  / dpiX;
                this.Height = _screen.Bounds.Height / dpiY;

                // The whole-screen rectangle spans the window and the selection starts empty, so
                // the selection geometry covers nothing until the user drags.
                WholeScreenGeometry.Rect = new Rect(0, 0, this.Width, this.Height);
                SelectionGeometry.Rect = Rect.Empty;

                if (_fullScreenBmp != null)
                {
                    ScreenImage.Source = _fullScreenBmp;
                    ScreenImage.Width  = this.Width;
                    ScreenImage.Height = this.Height;
                }
            }
            catch (Exception)
            {
                // Any failure while sizing tears down all overlays rather than leaving one at the
                // wrong size.
                _coordinator.CloseAllOverlays();
            }
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _startPoint = e.GetPosition(SelectionCanvas);
            _isDragging = true;
            SelectionBorder.Visibility = Visibility.Visible;
            SelectionCanvas.CaptureMouse();
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            Point currentPoint = e.GetPosition(SelectionCanvas);
            // Min and Abs keep the rectangle valid whichever way the drag goes: from (300,200) to
            // (100,50) gives x 100, y 50 and a size of 200 x 150.
            double x = Math.Min(_startPoint.X, currentPoint.X);
            double y = Math.Min(_startPoint.Y, currentPoint.Y);
            double w = Math.Abs(_startPoint.X - currentPoint.X);
            double h = Math.Abs(_startPoint.Y - currentPoint.Y);

            _selectionRect = new Rect(x, y, w, h);

            Canvas.SetLeft(SelectionBorder, x);
            Canvas.SetTop(SelectionBorder,  y);
            SelectionBorder.Width  = w;
            SelectionBorder.Height = h;
            SelectionGeometry.Rect = _selectionRect;
            // The label shows WPF units truncated to whole numbers, not physical pixels.
            SizeTextBlock.Text = $"{(int)w} x {(int)h}";
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;

            _isDragging = false;
            SelectionCanvas.ReleaseMouseCapture();

            if (e.ClickCount == 2)
            {
                StartRecording();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _coordinator.CancelCapture(WasMainWindowVisible);
            }
            else if (e.Key == Key.Enter)
            {
                StartRecording();
            }
        }

        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDoubleClick(e);
            
            Point pt = e.GetPosition(SelectionCanvas);
            // A double-click only counts inside the current selection; one outside it is ignored
            // here.
            if (_selectionRect.Contains(pt))
            {
                StartRecording();
            }
        }

        private void StartRecording()
        {
            // The 50-unit minimum is checked before scaling, and it also rejects the default
            // zero-size rectangle when Enter is pressed before any drag.
            if (_selectionRect.Width < 50 || _selectionRect.Height < 50)
            {
                MessageBox.Show("Lütfen daha büyük bir kayıt alanı seçin (en az 50x50).", "ElteVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Overlays are hidden before the control panel opens, so they no longer cover the
            // chosen region.
            _coordinator.HideAllOverlays();

            try
            {
                var dpi  = VisualTreeHelper.GetDpi(this);
                double dpiX = dpi.DpiScaleX;
                double dpiY = dpi.DpiScaleY;

                // Example: at 150% on a monitor whose left edge is 1920, a selection at x 100 maps
                // to 1920 + 150 = 2070; the casts drop fractional pixels.
                int absoluteX = _screen.Bounds.Left + (int)(_selectionRect.X * dpiX);
                int absoluteY = _screen.Bounds.Top  + (int)(_selectionRect.Y * dpiY);
                int absoluteW = (int)(_selectionRect.Width  * dpiX);
                int absoluteH = (int)(_selectionRect.Height * dpiY);

                var region = new Int32Rect(absoluteX, absoluteY, absoluteW, absoluteH);

                var controlPanel = new VideoControlPanelWindow(_coordinator, region);
                controlPanel.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kayıt başlatılamadı: {ex.Message}", "ElteVo Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Overlays are closed whether or not the panel opened, so a failed start also ends
                // the selection.
                _coordinator.CloseAllOverlays();
            }
        }
    }
}
