/*
 * Freezes one monitor's screenshot behind a full-screen window, lets the user drag out a selection
 * or reshape it with handles, and then lays an annotation canvas over the selected pixels with
 * tool and action panels beside it. The mouse handlers share _selectionRect together with the
 * _isDragging and _isResizing flags. Mouse-down starts a gesture and captures the mouse,
 * mouse-move reshapes the rectangle and SelectionGeometry, and mouse-up either arms the editor (at
 * least 20x20) or hides it. The action buttons take the annotated render or the raw crop from
 * GetCroppedBitmap and copy, save, print or start video recording. Copy, save and print close
 * every overlay through the coordinator. Shortcut keys and double-click reuse the same button
 * handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ElteVo.App.Services;
using ElteVo.Core.Models;
using ElteVo.Editor;

namespace ElteVo.App.Views
{
    public partial class CaptureOverlayWindow : Window
    {
        /// <summary>
        /// Shared application services: the overlay and pinned-window registry, sessions, settings
        /// and the shutter sound.
        /// </summary>
        private readonly AppCoordinator _coordinator;
        /// <summary>
        /// Anchor corner of a fresh drag, in SelectionCanvas units; the opposite corner follows the
        /// pointer.
        /// </summary>
        private System.Windows.Point _startPoint;
        private bool _isDragging = false;
        /// <summary>
        /// Current selection in SelectionCanvas units, read by cropping, toolbar placement, video
        /// capture and double-click; it starts as an all-zero rect, so the size checks fail until a
        /// selection is drawn.
        /// </summary>
        private System.Windows.Rect _selectionRect;
        /// <summary>
        /// Screenshot of this monitor in physical pixels; when it is null, GetCroppedBitmap returns
        /// null and no annotation canvas is created.
        /// </summary>
        private BitmapSource _fullScreenBmp;
        private readonly System.Windows.Forms.Screen _screen;

        // Yeniden boyutlandırma (Resize) durum değişkenleri
        private bool _isResizing = false;
        /// <summary>
        /// Tag string of the grabbed handle, matched by name in the resize switch; it is reset to
        /// empty on release.
        /// </summary>
        private string _activeResizeHandle = "";
        /// <summary>
        /// Resize offsets are measured from this point and applied to _originalSelectionRect, not
        /// added up move by move, so the result depends only on where the pointer is now.
        /// </summary>
        private System.Windows.Point _resizeStartPoint;
        private System.Windows.Rect _originalSelectionRect;

        /// <summary>
        /// Passed to CancelCapture when the user presses Escape or clicks Close.
        /// </summary>
        public bool WasMainWindowVisible { get; set; }

        /// <summary>
        /// Positions the window on the monitor's raw bounds at first; Window_Loaded corrects these
        /// for DPI once the scale of the window is known.
        /// </summary>
        public CaptureOverlayWindow(AppCoordinator coordinator, System.Windows.Forms.Screen screen, BitmapSource screenBmp)
        {
            InitializeComponent();
            _coordinator = coordinator;
            _screen = screen;
            _fullScreenBmp = screenBmp;
            
            // Üst üste binen çoklu overlay pencerelerinin takibi için kayıt ediliyor
            _coordinator.RegisterOverlay(this);

            // Manual placement is needed for the Left and Top assignments to take effect.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _screen.Bounds.Left;
            Top = _screen.Bounds.Top;
            Width = _screen.Bounds.Width;
            Height = _screen.Bounds.Height;
        }

        /// <summary>
        /// Converts the monitor bounds to device-independent units with the window's own DPI. For
        /// example, at 150% a 2880x1620 monitor at x=1920 gives Left 1280, Width 1920 and Height
        /// 1080.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // DPI ölçeklendirme değerini tam doğru alıyoruz
                var dpi = VisualTreeHelper.GetDpi(this);
                double dx = dpi.DpiScaleX;
                double dy = dpi.DpiScaleY;

                // DPI oranına göre doğru koordinata yerleştir
                Left = _screen.Bounds.Left / dx;
                Top = _screen.Bounds.Top / dy;
                Width = _screen.Bounds.Width / dx;
                Height = _screen.Bounds.Height / dy;

                // The whole-window geometry is set to the window size and the selection geometry
                // starts empty; the mouse handlers keep SelectionGeometry equal to _selectionRect.
                WholeScreenGeometry.Rect = new Rect(0, 0, Width, Height);
                SelectionGeometry.Rect = Rect.Empty;

                if (_fullScreenBmp != null)
                {
                    ScreenImage.Source = _fullScreenBmp;
                    // The screenshot is sized to the window's units, so canvas coordinates are
                    // proportional to screenshot pixels; GetCroppedBitmap depends on this ratio.
                    ScreenImage.Width = Width;
                    ScreenImage.Height = Height;
                }
            }
            catch (Exception)
            {
                // Any failure while laying out the window closes every overlay instead of leaving
                // this one half set up.
                _coordinator.CloseAllOverlays();
            }
        }

        // === Alan Çizimi (Default Crosshair Capture Logic) ===

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A resize gesture owns the mouse until release, so a second press is ignored.
            if (_isResizing) return;

            // The checks run in order: a press inside an active annotation area is left to the
            // drawing canvas, and a press on either panel is ignored. Only a press elsewhere
            // starts a new selection and hides the previous editor and panels.
            System.Windows.Point startPt = e.GetPosition(SelectionCanvas);

            // Eğer çizim aracını (DrawingCanvas) kullanıyorsak ve fare mevcut seçim alanının içindeyse (dışarı taşmıyorsa), çizim yapmasına izin ver
            if (OverlayDrawingCanvas.Visibility == Visibility.Visible && _selectionRect.Contains(startPt))
            {
                return; // AnnotationCanvas olayı devralacak
            }

            // Eğer farenin altında araç paneli (SideToolPanel) varsa VEYA alt aksiyon paneli varsa koordinat anlaması yapma
            if (IsPointInsideElement(SideToolPanel, startPt) || IsPointInsideElement(BottomActionPanel, startPt))
            {
                return;
            }

            _startPoint = startPt;
            _isDragging = true;

            SelectionBorder.Visibility = Visibility.Visible;
            OverlayDrawingCanvas.Visibility = Visibility.Collapsed;
            SideToolPanel.Visibility = Visibility.Collapsed;
            BottomActionPanel.Visibility = Visibility.Collapsed;
            
            // Capturing keeps move and up events arriving even when the pointer leaves the canvas
            // or the window.
            SelectionCanvas.CaptureMouse();
        }

        private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it routing further, so the press on a handle does
            // not go on to be treated as an ordinary press.
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                _isResizing = true;
                _activeResizeHandle = tag;
                _resizeStartPoint = e.GetPosition(SelectionCanvas);
                // The rect is saved as it was at grab time; every move recomputes from this copy.
                _originalSelectionRect = _selectionRect;
                
                // The drawing canvas is sized to the old rect, so it is hidden during the resize
                // and set up again on release.
                OverlayDrawingCanvas.Visibility = Visibility.Collapsed;
                SelectionCanvas.CaptureMouse();
            }
        }

        private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Swallows presses on a toolbar so they go no further as an ordinary mouse press.
            e.Handled = true;
        }

        /// <summary>
        /// Hit-tests a panel by its Canvas.Left/Top and size rather than by the visual tree; a
        /// hidden panel or one with unset Canvas coordinates (NaN) never matches.
        /// </summary>
        private bool IsPointInsideElement(FrameworkElement element, System.Windows.Point pt)
        {
            if (element.Visibility != Visibility.Visible) return false;
            double left = Canvas.GetLeft(element);
            double top = Canvas.GetTop(element);
            if (double.IsNaN(left) || double.IsNaN(top)) return false;

            var rect = new System.Windows.Rect(left, top, Math.Max(element.ActualWidth, element.Width), Math.Max(element.ActualHeight, element.Height));
            // Adds 4 units on each side, so a 38-wide panel accepts presses across 46 units.
            rect.Inflate(4, 4); // Tıklama toleransı
            return rect.Contains(pt);
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Only the edges named by the handle move. Each moved edge stays at least 20 units
            // from its opposite edge, then the rect is clamped to the window and the 20-unit
            // minimum is applied again.
            if (_isResizing)
            {
                System.Windows.Point currentPt = e.GetPosition(SelectionCanvas);
                double dx = currentPt.X - _resizeStartPoint.X;
                double dy = currentPt.Y - _resizeStartPoint.Y;

                double newLeft = _originalSelectionRect.Left;
                double newTop = _originalSelectionRect.Top;
                double newRight = _originalSelectionRect.Right;
                double newBottom = _originalSelectionRect.Bottom;

                switch (_activeResizeHandle)
                {
                    case "TopLeft":
                        // Example: original (100,100,200,150) dragged by TopLeft with dx=250 gives
                        // Min(350, 300-20) = 280, leaving a width of 20.
                        newLeft = Math.Min(_originalSelectionRect.Left + dx, newRight - 20);
                        newTop = Math.Min(_originalSelectionRect.Top + dy, newBottom - 20);
                        break;
                    case "Top":
                        newTop = Math.Min(_originalSelectionRect.Top + dy, newBottom - 20);
                        break;
                    case "TopRight":
                        newRight = Math.Max(_originalSelectionRect.Right + dx, newLeft + 20);
                        newTop = Math.Min(_originalSelectionRect.Top + dy, newBottom - 20);
                        break;
                    case "Left":
                        newLeft = Math.Min(_originalSelectionRect.Left + dx, newRight - 20);
                        break;
                    case "Right":
                        newRight = Math.Max(_originalSelectionRect.Right + dx, newLeft + 20);
                        break;
                    case "BottomLeft":
                        newLeft = Math.Min(_originalSelectionRect.Left + dx, newRight - 20);
                        newBottom = Math.Max(_originalSelectionRect.Bottom + dy, newTop + 20);
                        break;
                    case "Bottom":
                        newBottom = Math.Max(_originalSelectionRect.Bottom + dy, newTop + 20);
                        break;
                    case "BottomRight":
                        newRight = Math.Max(_originalSelectionRect.Right + dx, newLeft + 20);
                        newBottom = Math.Max(_originalSelectionRect.Bottom + dy, newTop + 20);
                        break;
                }

                // Clamping to the window can shrink the rect below 20 again, which the next two
                // lines undo by moving the right or bottom edge.
                newLeft = Math.Max(0, newLeft);
                newTop = Math.Max(0, newTop);
                newRight = Math.Min(Width, newRight);
                newBottom = Math.Min(Height, newBottom);

                if (newRight - newLeft < 20) newRight = newLeft + 20;
                if (newBottom - newTop < 20) newBottom = newTop + 20;

                _selectionRect = new System.Windows.Rect(newLeft, newTop, newRight - newLeft, newBottom - newTop);

                Canvas.SetLeft(SelectionBorder, _selectionRect.X);
                Canvas.SetTop(SelectionBorder, _selectionRect.Y);
                SelectionBorder.Width = _selectionRect.Width;
                SelectionBorder.Height = _selectionRect.Height;

                SelectionGeometry.Rect = _selectionRect;
                // The size label shows window units truncated to whole numbers, not physical
                // pixels.
                SizeTextBlock.Text = $"{(int)_selectionRect.Width} x {(int)_selectionRect.Height}";
                
                // The panels follow the rect while it is being resized.
                UpdateToolbarsPosition();
                return;
            }

            // A plain drag only updates the rect; the panels stay hidden until release.
            if (!_isDragging) return;

            System.Windows.Point pos = e.GetPosition(SelectionCanvas);
            // The rect is rebuilt from the anchor and the pointer, so dragging up or left works.
            // For example, start (300,200) and pointer (100,250) give x=100, y=200, w=200, h=50.
            double x = Math.Min(_startPoint.X, pos.X);
            double y = Math.Min(_startPoint.Y, pos.Y);
            double w = Math.Abs(_startPoint.X - pos.X);
            double h = Math.Abs(_startPoint.Y - pos.Y);

            _selectionRect = new System.Windows.Rect(x, y, w, h);

            Canvas.SetLeft(SelectionBorder, x);
            Canvas.SetTop(SelectionBorder, y);
            SelectionBorder.Width = w;
            SelectionBorder.Height = h;

            SelectionGeometry.Rect = _selectionRect;
            SizeTextBlock.Text = $"{(int)w} x {(int)h}";
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ending a resize and ending a drag finish the same way: a rect of at least 20x20 arms
            // the editor with the new crop and the Pen tool, and anything smaller hides the
            // border, canvas and panels.
            if (_isResizing)
            {
                _isResizing = false;
                _activeResizeHandle = "";
                SelectionCanvas.ReleaseMouseCapture();

                if (_selectionRect.Width >= 20 && _selectionRect.Height >= 20)
                {
                    // A crop can still be null here (for example with no screenshot); the panels
                    // are then shown without an annotation canvas.
                    var snap = GetCroppedBitmap();
                    if (snap != null)
                    {
                        Canvas.SetLeft(OverlayDrawingCanvas, _selectionRect.X);
                        Canvas.SetTop(OverlayDrawingCanvas, _selectionRect.Y);
                        // Initialize gets the crop and the rect size before the canvas is resized
                        // and shown; a new initialization starts from the fresh crop.
                        OverlayDrawingCanvas.Initialize(snap, _selectionRect.Width, _selectionRect.Height);
                        OverlayDrawingCanvas.Width = _selectionRect.Width;
                        OverlayDrawingCanvas.Height = _selectionRect.Height;
                        OverlayDrawingCanvas.Visibility = Visibility.Visible;
                        OverlayDrawingCanvas.ActiveTool = AnnotationType.Pen;
                    }

                    SideToolPanel.Visibility = Visibility.Visible;
                    BottomActionPanel.Visibility = Visibility.Visible;
                    HighlightActiveToolButton(ToolBtnPen);
                    UpdateToolbarsPosition();
                }
                else
                {
                    SelectionBorder.Visibility = Visibility.Collapsed;
                    OverlayDrawingCanvas.Visibility = Visibility.Collapsed;
                    SideToolPanel.Visibility = Visibility.Collapsed;
                    BottomActionPanel.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // A release without a prior press on the canvas (for example one that began on a
            // panel) does nothing.
            if (!_isDragging) return;
            _isDragging = false;
            SelectionCanvas.ReleaseMouseCapture();

            if (_selectionRect.Width >= 20 && _selectionRect.Height >= 20)
            {
                var snap = GetCroppedBitmap();
                if (snap != null)
                {
                    Canvas.SetLeft(OverlayDrawingCanvas, _selectionRect.X);
                    Canvas.SetTop(OverlayDrawingCanvas, _selectionRect.Y);
                    OverlayDrawingCanvas.Initialize(snap, _selectionRect.Width, _selectionRect.Height);
                    OverlayDrawingCanvas.Width = _selectionRect.Width;
                    OverlayDrawingCanvas.Height = _selectionRect.Height;
                    OverlayDrawingCanvas.Visibility = Visibility.Visible;
                    OverlayDrawingCanvas.ActiveTool = AnnotationType.Pen;
                }

                SideToolPanel.Visibility = Visibility.Visible;
                BottomActionPanel.Visibility = Visibility.Visible;
                HighlightActiveToolButton(ToolBtnPen);
                UpdateToolbarsPosition();
            }
            else
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                OverlayDrawingCanvas.Visibility = Visibility.Collapsed;
                SideToolPanel.Visibility = Visibility.Collapsed;
                BottomActionPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs when the panels are visible or a gesture is under way. The side panel (38 wide, 360
        /// tall) sits 4 units right of the selection and the bottom panel (370 wide, 38 tall) sits
        /// 4 units below it, aligned to its right edge.
        /// </summary>
        private void UpdateToolbarsPosition()
        {
            if (SideToolPanel.Visibility != Visibility.Visible && !_isDragging && !_isResizing) return;

            double x = _selectionRect.X;
            double y = _selectionRect.Y;
            double w = _selectionRect.Width;
            double h = _selectionRect.Height;

            double sideLeft = x + w + 4;
            // When the side panel would overflow the right edge it moves inside the selection. For
            // example, Width 1920 and selection x=1800, w=110 give 1914, which does not fit, so it
            // becomes 1870.
            if (sideLeft + 38 > Width) sideLeft = Math.Max(0, x + w - 40);

            double sideTop = y;
            // A panel too tall for the space below the selection's top is pinned 365 units above
            // the window bottom, or at 0.
            if (sideTop + 360 > Height) sideTop = Math.Max(0, Height - 365);

            Canvas.SetLeft(SideToolPanel, sideLeft);
            Canvas.SetTop(SideToolPanel, sideTop);

            // The bottom panel's left edge is kept between 0 and Width-375; if it would fall off
            // the bottom it moves inside, 42 units above the selection's bottom edge.
            double bottomLeft = x + w - 370;
            if (bottomLeft < 0) bottomLeft = 0;
            if (bottomLeft + 370 > Width) bottomLeft = Math.Max(0, Width - 375);

            double bottomTop = y + h + 4;
            if (bottomTop + 38 > Height) bottomTop = Math.Max(0, y + h - 42);

            Canvas.SetLeft(BottomActionPanel, bottomLeft);
            Canvas.SetTop(BottomActionPanel, bottomTop);
        }

        // === Araç Sol Paneli Kontrolleri ===

        private void OnOverlayToolClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string toolTag)
            {
                // The button Tag must spell an AnnotationType member name; tags that do not parse
                // change nothing.
                if (Enum.TryParse<AnnotationType>(toolTag, out var type))
                {
                    OverlayDrawingCanvas.ActiveTool = type;
                    HighlightActiveToolButton(btn);
                }
            }
        }

        /// <summary>
        /// Only direct Button children of SideToolStackPanel are reset to transparent; the chosen
        /// button then gets a semi-transparent fill (alpha 160 of 255).
        /// </summary>
        private void HighlightActiveToolButton(Button activeBtn)
        {
            foreach (var child in SideToolStackPanel.Children)
            {
                if (child is Button b)
                {
                    b.Background = Brushes.Transparent;
                }
            }
            activeBtn.Background = new SolidColorBrush(Color.FromArgb(160, 0, 122, 204));
        }

        private void ToolBtnUndo_Click(object sender, RoutedEventArgs e)
        {
            OverlayDrawingCanvas.Undo();
        }

        private void ToolBtnRedo_Click(object sender, RoutedEventArgs e)
        {
            OverlayDrawingCanvas.Redo();
        }

        private void ToolBtnClear_Click(object sender, RoutedEventArgs e)
        {
            OverlayDrawingCanvas.ClearAllAnnotations();
        }

        // === Renk Seçimi ===

        private void OnOverlayColorClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button colorBtn && colorBtn.Tag is string colorHex)
            {
                // The Tag string is parsed by BrushConverter; the brush is used for drawing and
                // the same string is kept as CurrentColorHex.
                var brush = (Brush)new BrushConverter().ConvertFromString(colorHex);
                OverlayDrawingCanvas.CurrentBrush = brush;
                OverlayDrawingCanvas.CurrentColorHex = colorHex;
            }
        }

        private void OnOverlayCustomColorClick(object sender, RoutedEventArgs e)
        {
            using (var cd = new System.Windows.Forms.ColorDialog())
            {
                if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var winformsColor = cd.Color;
                    // Alpha is dropped and the color is written as uppercase #RRGGBB; for example
                    // R=255, G=128, B=0 gives "#FF8000".
                    string hexColor = $"#{winformsColor.R:X2}{winformsColor.G:X2}{winformsColor.B:X2}";
                    var brush = new SolidColorBrush(Color.FromRgb(winformsColor.R, winformsColor.G, winformsColor.B));
                    
                    OverlayDrawingCanvas.CurrentBrush = brush;
                    OverlayDrawingCanvas.CurrentColorHex = hexColor;
                }
            }
        }

        // === İşlev Butonları ===

        private void BtnVideoRec_Click(object sender, RoutedEventArgs e)
        {
            // The minimum is checked in window units, before DPI scaling.
            if (_selectionRect.Width < 50 || _selectionRect.Height < 50)
            {
                MessageBox.Show("Lütfen daha büyük bir video kayıt alanı seçin (en az 50x50 piksel).", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // DPI değerlerini tam doğru alarak seçili alanın piksel boyutlarını salt kesiyoruz
                var dpi = VisualTreeHelper.GetDpi(this);
                // A scale that reports zero or less falls back to 1.0.
                double dpiScaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
                double dpiScaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;

                // Converts window-relative units into absolute physical screen pixels: offset
                // times scale plus the monitor origin. For example, at 1.5 with the monitor at
                // x=1920, selection x=100 becomes 2070.
                int captureX = _screen.Bounds.Left + (int)Math.Round(_selectionRect.X * dpiScaleX);
                int captureY = _screen.Bounds.Top + (int)Math.Round(_selectionRect.Y * dpiScaleY);
                int captureW = (int)Math.Round(_selectionRect.Width * dpiScaleX);
                int captureH = (int)Math.Round(_selectionRect.Height * dpiScaleY);

                // FFmpeg H.264 uyumluluğu için çift sayıya yuvarla
                if (captureW % 2 != 0) captureW -= 1;
                // Odd sizes lose one pixel, so the captured area can shrink by at most one pixel
                // on the right and bottom; for example, 301 becomes 300.
                if (captureH % 2 != 0) captureH -= 1;

                var captureRect = new Int32Rect(captureX, captureY, captureW, captureH);

                // Every overlay is closed before the control panel is created with the physical
                // rectangle.
                _coordinator.CloseAllOverlays();

                var controlPanel = new VideoControlPanelWindow(_coordinator, captureRect);
                controlPanel.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Video kaydı başlatılırken hata oluştu: " + ex.Message, "WeeShot Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                _coordinator.CloseAllOverlays();
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Uses the render with annotations when the drawing canvas is active, otherwise the
            // plain crop.
            BitmapSource snap = OverlayDrawingCanvas.Visibility == Visibility.Visible ? OverlayDrawingCanvas.RenderToBitmap() : GetCroppedBitmap();
            if (snap != null)
            {
                Clipboard.SetImage(snap);
                _coordinator.PlayCameraSound();

                // The session records the rendered image at its pixel size, and the annotation
                // list is also stored with it in the metadata.
                var session = _coordinator.SessionService.CreateNewSession(snap.PixelWidth, snap.PixelHeight);
                _coordinator.SessionService.SaveSessionImage(session, snap);
                var anns = OverlayDrawingCanvas.GetAnnotations();
                session.Annotations = anns;
                _coordinator.SessionService.SaveSessionMetadata(session);

                // The pinned window opens at the selection's on-screen position in window units.
                double pinScreenX = this.Left + _selectionRect.X;
                double pinScreenY = this.Top + _selectionRect.Y;

                // The pinned window gets the plain crop and the annotations separately; it uses
                // the rendered image only if the plain crop is null.
                var baseSnap = GetCroppedBitmap();
                if (baseSnap == null) baseSnap = snap;

                var pinned = new PinnedSnipWindow(_coordinator, baseSnap, anns, pinScreenX, pinScreenY);
                _coordinator.RegisterPinnedWindow(pinned);
                pinned.Show();
            }
            // Overlays close even when nothing was captured.
            _coordinator.CloseAllOverlays();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var snap = OverlayDrawingCanvas.Visibility == Visibility.Visible ? OverlayDrawingCanvas.RenderToBitmap() : GetCroppedBitmap();
            // With nothing to save, the method returns before the dialog and the overlays stay
            // open.
            if (snap == null) return;

            // The format from the settings is lowercased and only supplies the suggested
            // extension; the encoder follows the extension the user actually ends up with.
            string defaultExt = _coordinator.SettingsService.CurrentSettings.DefaultImageFormat.ToLower();
            
            string defaultName = $"WeeShot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.{defaultExt}";
            var sfd = new SaveFileDialog
            {
                FileName = defaultName,
                DefaultExt = "." + defaultExt,
                Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg)|*.jpg|BMP Image (*.bmp)|*.bmp",
                Title = "Ekran Görüntüsünü Farklı Kaydet"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    string fExt = Path.GetExtension(sfd.FileName).ToLower();
                    BitmapEncoder encoder;
                    // .jpg and .jpeg use JPEG at quality 90, .bmp uses BMP, and any other
                    // extension is written as PNG.
                    switch (fExt)
                    {
                        case ".jpg":
                        case ".jpeg":
                            encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                            break;
                        case ".bmp":
                            encoder = new BmpBitmapEncoder();
                            break;
                        default:
                            encoder = new PngBitmapEncoder();
                            break;
                    }
                    
                    // FileMode.Create overwrites an existing file of the same name.
                    using (var fileStream = new FileStream(sfd.FileName, FileMode.Create))
                    {
                        encoder.Frames.Add(BitmapFrame.Create(snap));
                        encoder.Save(fileStream);
                    }

                    // A session is recorded only after the file is written; an error in either
                    // step shows a message box.
                    var session = _coordinator.SessionService.CreateNewSession(snap.PixelWidth, snap.PixelHeight);
                    _coordinator.SessionService.SaveSessionImage(session, snap);
                    session.IsSaved = true;
                    session.SavedFilePath = sfd.FileName;
                    session.Annotations = OverlayDrawingCanvas.GetAnnotations();
                    _coordinator.SessionService.SaveSessionMetadata(session);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Overlays close after the dialog whether the user saved, cancelled or hit an error.
            _coordinator.CloseAllOverlays();
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var snap = OverlayDrawingCanvas.Visibility == Visibility.Visible ? OverlayDrawingCanvas.RenderToBitmap() : GetCroppedBitmap();
            if (snap == null) return;

            try
            {
                var pd = new PrintDialog();
                if (pd.ShowDialog() == true)
                {
                    var img = new System.Windows.Controls.Image
                    {
                        Source = snap,
                        Stretch = System.Windows.Media.Stretch.Uniform
                    };
                    // Uniform stretch measured against the printable area scales the image to fit
                    // the page while keeping its aspect ratio; it is then arranged at that size
                    // from the top-left.
                    img.Measure(new System.Windows.Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight));
                    img.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), img.DesiredSize));
                    pd.PrintVisual(img, "WeeShot Ekran Görüntüsü");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Yazdırma hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block closes overlays after printing, cancelling or an error.
                _coordinator.CloseAllOverlays();
            }
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings window is modal and owned by this overlay, which stays open behind it.
            var settingsWin = new SettingsWindow(_coordinator)
            {
                Owner = this
            };
            settingsWin.ShowDialog();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing cancels the capture without saving, passing whether the main window was
            // visible.
            _coordinator.CancelCapture(WasMainWindowVisible);
        }

        // === Kırpma Algoritması ===

        private BitmapSource GetCroppedBitmap()
        {
            // Returns null for a selection under 5 units on either side, for a missing screenshot,
            // or when clamping leaves an empty area.
            if (_selectionRect.Width < 5 || _selectionRect.Height < 5 || _fullScreenBmp == null) return null;

            // The scale is screenshot pixels per window unit; Max(1, …) avoids dividing by zero
            // before layout. For example, a 2880-pixel screenshot over a 1920-unit window gives
            // 1.5, and selection (100,50,200,100) becomes crop (150,75,300,150).
            double scaleX = _fullScreenBmp.PixelWidth / Math.Max(1, Width);
            double scaleY = _fullScreenBmp.PixelHeight / Math.Max(1, Height);

            int cropX = (int)Math.Round(_selectionRect.X * scaleX);
            int cropY = (int)Math.Round(_selectionRect.Y * scaleY);
            int cropW = (int)Math.Round(_selectionRect.Width * scaleX);
            int cropH = (int)Math.Round(_selectionRect.Height * scaleY);

            // The crop is clamped so it never reaches past the screenshot's pixel bounds, which
            // CroppedBitmap requires.
            if (cropX < 0) cropX = 0;
            if (cropY < 0) cropY = 0;
            if (cropX + cropW > _fullScreenBmp.PixelWidth)
                cropW = _fullScreenBmp.PixelWidth - cropX;
            if (cropY + cropH > _fullScreenBmp.PixelHeight)
                cropH = _fullScreenBmp.PixelHeight - cropY;

            if (cropW <= 0 || cropH <= 0) return null;

            var cropRect = new Int32Rect(cropX, cropY, cropW, cropH);
            var cropped = new CroppedBitmap(_fullScreenBmp, cropRect);

            // Eğer ölçekleme oranı 100% ise olduğu gibi döndür
            if (Math.Abs(scaleX - 1.0) < 0.01 && Math.Abs(scaleY - 1.0) < 0.01)
                return cropped;

            // Yüksek DPI (150%, 200%) ekranlarda fiziksel blur oluşmasını engellemek için fiziksel pikselleri 96 DPI kalitesine normalize ediyoruz
            double normDpiX = 96.0 * scaleX;
            // Raising the DPI by the same scale keeps the crop's full pixel count while giving it
            // the selection's size in units: 300 pixels at 144 DPI measure 200 units.
            double normDpiY = 96.0 * scaleY;
            // Stride is bytes per row, rounded up to a whole byte; 300 pixels at 32 bits per pixel
            // give 1200.
            int stride = (cropW * cropped.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * cropH];
            cropped.CopyPixels(pixels, stride, 0);
            var normalized = BitmapSource.Create(cropW, cropH, normDpiX, normDpiY, cropped.Format, cropped.Palette, pixels, stride);
            // Freezing makes the bitmap read-only, so it can be shared freely, including across
            // threads.
            normalized.Freeze();
            return normalized;
        }

        // === Klavye Kısayolları ===

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The modifier state must be exactly Control, so Ctrl+Shift+C does not copy.
            bool isCtrl = Keyboard.Modifiers == ModifierKeys.Control;

            // Escape cancels the capture; Ctrl+C and Enter copy, Ctrl+S saves, Ctrl+P prints, and
            // Ctrl+Z/Ctrl+Y undo and redo annotations.
            if (e.Key == Key.Escape)
            {
                _coordinator.CancelCapture(WasMainWindowVisible);
            }
            else if (isCtrl && e.Key == Key.C)
            {
                e.Handled = true;
                BtnCopy_Click(this, new RoutedEventArgs());
            }
            else if (isCtrl && e.Key == Key.S)
            {
                e.Handled = true;
                BtnSave_Click(this, new RoutedEventArgs());
            }
            else if (isCtrl && e.Key == Key.P)
            {
                e.Handled = true;
                BtnPrint_Click(this, new RoutedEventArgs());
            }
            else if (isCtrl && e.Key == Key.Z)
            {
                e.Handled = true;
                OverlayDrawingCanvas.Undo();
            }
            else if (isCtrl && e.Key == Key.Y)
            {
                e.Handled = true;
                OverlayDrawingCanvas.Redo();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnCopy_Click(this, new RoutedEventArgs());
            }
        }

        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            // A double-click inside the current selection copies, exactly like Ctrl+C.
            base.OnPreviewMouseDoubleClick(e);
            System.Windows.Point pt = e.GetPosition(SelectionCanvas);
            if (_selectionRect.Contains(pt))
            {
                BtnCopy_Click(this, new RoutedEventArgs());
            }
        }
    }
}
