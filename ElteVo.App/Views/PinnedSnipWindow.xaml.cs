/*
 * Hosts a captured bitmap in a movable window where the user draws annotations on it and then
 * copies, saves or prints the result. The constructor only stores the image, any earlier
 * annotations and the capture position, and places the window. The canvas is filled in
 * Window_Loaded. Tool and color buttons pass their Tag strings to the shared SnipCanvas. Copy,
 * save and print each take a fresh bitmap from SnipCanvas.RenderToBitmap, so the output includes
 * the current annotations. Copy and save share one timer field that briefly shows a status
 * message, and Window_KeyDown maps shortcuts to the same actions as the buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElteVo.Core.Models;
using ElteVo.Editor;

namespace ElteVo.App.Views
{
    public partial class PinnedSnipWindow : Window
    {
        private readonly AppCoordinator _coordinator;
        private readonly BitmapSource _baseImage;
        /// <summary>
        /// Annotations to redraw on load; null and an empty list both mean the canvas starts with
        /// none.
        /// </summary>
        private readonly List<AnnotationDto>? _initialAnnotations;
        private readonly double _initialLeft;
        private readonly double _initialTop;
        /// <summary>
        /// Null until the first successful copy or save, then replaced by a new timer on each later
        /// one.
        /// </summary>
        private DispatcherTimer? _copyStatusTimer;

        public PinnedSnipWindow(AppCoordinator coordinator, BitmapSource baseImage, List<AnnotationDto>? initialAnnotations, double initialLeft, double initialTop)
        {
            InitializeComponent();
            _coordinator = coordinator;
            _baseImage = baseImage;
            _initialAnnotations = initialAnnotations;
            _initialLeft = initialLeft;
            _initialTop = initialTop;

            // Apply always-on-top setting styling (only default to on-top if the setting is active)
            this.Topmost = _coordinator.SettingsService.CurrentSettings.NewWindowAlwaysOnTop;

            // Set pinned window position: positioned slightly above-left of original capture coordinates
            this.Left = Math.Max(0, _initialLeft - 10);
            // Shifts the window 10 left and 36 up from the capture point and clamps each
            // coordinate at 0, so a capture at (100, 200) opens at (90, 164) and one at (5, 20)
            // opens at (0, 0).
            this.Top = Math.Max(0, _initialTop - 36);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The canvas gets the base image before any annotations are loaded onto it.
            SnipCanvas.Initialize(_baseImage);

            if (_initialAnnotations != null && _initialAnnotations.Count > 0)
            {
                SnipCanvas.LoadAnnotations(_initialAnnotations);
            }

            // Default pen tool is selected initially
            SnipCanvas.ActiveTool = AnnotationType.Pen;
            // Keeps the pen button's highlight in step with the tool set just above.
            HighlightActiveToolButton(ToolBtnPen);

            // Set dimension label text
            DimensionText.Text = $"{_baseImage.PixelWidth} x {_baseImage.PixelHeight}";

            // Initialize pin visual state based on Topmost property
            UpdatePinVisual();

            // Responsive layout: For small snips (width < 280), show side panel buttons and hide the bottom button bar
            if (_baseImage.PixelWidth < 280)
            {
                // The check uses PixelWidth, the bitmap's pixel count, rather than its displayed
                // size, so a 200-pixel-wide snip gets the side panel and a 400-pixel one gets the
                // bottom bar.
                SideExtraActionsPanel.Visibility = Visibility.Visible;
                BottomActionBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                SideExtraActionsPanel.Visibility = Visibility.Collapsed;
                BottomActionBorder.Visibility = Visibility.Visible;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // WPF's DragMove only works while the left button is down, which the ChangedButton
                // check makes sure of before calling it.
                DragMove();
            }
        }

        private void BtnPinToggle_Click(object sender, RoutedEventArgs e)
        {
            this.Topmost = !this.Topmost;
            UpdatePinVisual();
        }

        private void UpdatePinVisual()
        {
            // Returns without changes if either named element is missing.
            if (PinIconText == null || BtnPinToggle == null) return;

            if (this.Topmost)
            {
                PinIconText.Opacity = 1.0;
                BtnPinToggle.ToolTip = "Her Zaman Üstte (Tıkla: Normal Pencere Yap)";
                // Alpha 140 of 255 gives a semi-transparent highlight while pinned, and the
                // unpinned state below also dims the icon to 0.45 opacity.
                BtnPinToggle.Background = new SolidColorBrush(Color.FromArgb(140, 0, 122, 204)); // Highlighted background
            }
            else
            {
                PinIconText.Opacity = 0.45;
                BtnPinToggle.ToolTip = "Normal Pencere (Tıkla: Her Zaman Üstte Sabitle)";
                BtnPinToggle.Background = Brushes.Transparent;
            }
        }

        private void OnToolClick(object sender, RoutedEventArgs e)
        {
            // Each tool button's Tag holds an AnnotationType name. A Tag that doesn't parse leaves
            // the active tool and the highlight as they were.
            if (sender is Button btn && btn.Tag is string toolStr)
            {
                if (Enum.TryParse<AnnotationType>(toolStr, out var tool))
                {
                    SnipCanvas.ActiveTool = tool;
                    HighlightActiveToolButton(btn);
                }
            }
        }

        private void HighlightActiveToolButton(Button activeBtn)
        {
            // Only Button children directly in SideToolStackPanel are reset. The chosen button
            // then gets a slightly more opaque fill than the pin highlight.
            foreach (var child in SideToolStackPanel.Children)
            {
                if (child is Button b)
                {
                    b.Background = Brushes.Transparent;
                }
            }
            activeBtn.Background = new SolidColorBrush(Color.FromArgb(160, 0, 122, 204));
        }

        /// <summary>
        /// Undo, Redo and Clear just forward to the canvas; Ctrl+Z and Ctrl+Y reach the same canvas
        /// calls from Window_KeyDown.
        /// </summary>
        private void ToolBtnUndo_Click(object sender, RoutedEventArgs e)
        {
            SnipCanvas.Undo();
        }

        private void ToolBtnRedo_Click(object sender, RoutedEventArgs e)
        {
            SnipCanvas.Redo();
        }

        private void ToolBtnClear_Click(object sender, RoutedEventArgs e)
        {
            SnipCanvas.ClearAllAnnotations();
        }

        private void OnColorClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hexColor)
            {
                // The Tag holds a color string for BrushConverter. Brush and hex string are set
                // together so the canvas keeps them matched.
                var brush = (Brush)new BrushConverter().ConvertFromString(hexColor)!;
                SnipCanvas.CurrentBrush = brush;
                SnipCanvas.CurrentColorHex = hexColor;
            }
        }

        private void OnCustomColorClick(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog is disposed by the using block. Cancelling leaves the current
            // color unchanged.
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var drawingColor = dialog.Color;
                    // Only R, G and B are kept, so any alpha is dropped: R=255, G=128, B=0 gives
                    // "#FF8000" and an opaque brush.
                    string hex = $"#{drawingColor.R:X2}{drawingColor.G:X2}{drawingColor.B:X2}";
                    var brush = new SolidColorBrush(Color.FromRgb(drawingColor.R, drawingColor.G, drawingColor.B));

                    SnipCanvas.CurrentBrush = brush;
                    SnipCanvas.CurrentColorHex = hex;
                }
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            var rendered = SnipCanvas.RenderToBitmap();
            // When rendering yields null, nothing is copied, no sound plays and no feedback
            // appears.
            if (rendered != null)
            {
                Clipboard.SetImage(rendered);
                _coordinator.PlayCameraSound();

                // Visual feedback
                CopyStatusText.Text = "✓ Kopyalandı!";
                CopyStatusText.Visibility = Visibility.Visible;
                BtnCopy.ToolTip = "✓ Kopyalandı!";
                SideBtnCopy.ToolTip = "✓ Kopyalandı!";

                // Copy and save share one timer. Stopping the old one keeps its pending Tick from
                // hiding the new message early, so each Tick restores both buttons' tooltips.
                _copyStatusTimer?.Stop();
                _copyStatusTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                // Resets both the copy and save tooltips, because a copy may replace a save
                // message that is still showing.
                _copyStatusTimer.Tick += (s, ev) =>
                {
                    CopyStatusText.Visibility = Visibility.Collapsed;
                    BtnCopy.ToolTip = "Panoya Kopyala (Ctrl+C)";
                    SideBtnCopy.ToolTip = "Panoya Kopyala (Ctrl+C)";
                    BtnSave.ToolTip = "Farklı Kaydet (Ctrl+S)";
                    SideBtnSave.ToolTip = "Farklı Kaydet (Ctrl+S)";
                    _copyStatusTimer.Stop();
                };
                _copyStatusTimer.Start();
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var rendered = SnipCanvas.RenderToBitmap();
            if (rendered == null) return;

            // Lower-casing turns a setting such as "PNG" into "png" for both the suggested name
            // and DefaultExt.
            var defaultFormat = _coordinator.SettingsService.CurrentSettings.DefaultImageFormat.ToLower();
            // The timestamp format contains no colons, which Windows file names cannot hold.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string suggestedName = $"WeeShot_{timestamp}.{defaultFormat}";

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = suggestedName,
                DefaultExt = "." + defaultFormat,
                Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg)|*.jpg|BMP Image (*.bmp)|*.bmp",
                Title = "Ekran Görüntüsünü Farklı Kaydet"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The encoder follows the extension of the chosen name, not the selected
                    // filter entry. Any extension other than jpg, jpeg or bmp, or none at all, is
                    // written as PNG.
                    string ext = Path.GetExtension(dialog.FileName).ToLower();
                    BitmapEncoder encoder;

                    switch (ext)
                    {
                        case ".jpg":
                        case ".jpeg":
                            // QualityLevel runs from 1 to 100, so 90 keeps high quality with some
                            // compression.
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
                    using (var stream = new FileStream(dialog.FileName, FileMode.Create))
                    {
                        encoder.Frames.Add(BitmapFrame.Create(rendered));
                        encoder.Save(stream);
                    }

                    // Visual feedback
                    CopyStatusText.Text = "✓ Kaydedildi!";
                    CopyStatusText.Visibility = Visibility.Visible;
                    BtnSave.ToolTip = "✓ Kaydedildi!";
                    SideBtnSave.ToolTip = "✓ Kaydedildi!";

                    _copyStatusTimer?.Stop();
                    _copyStatusTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1.5)
                    };
                    // Same timer handling as copy, resetting all four tooltips so neither message
                    // is left behind.
                    _copyStatusTimer.Tick += (s, ev) =>
                    {
                        CopyStatusText.Visibility = Visibility.Collapsed;
                        BtnSave.ToolTip = "Farklı Kaydet (Ctrl+S)";
                        SideBtnSave.ToolTip = "Farklı Kaydet (Ctrl+S)";
                        BtnCopy.ToolTip = "Panoya Kopyala (Ctrl+C)";
                        SideBtnCopy.ToolTip = "Panoya Kopyala (Ctrl+C)";
                        _copyStatusTimer.Stop();
                    };
                    _copyStatusTimer.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var rendered = SnipCanvas.RenderToBitmap();
            if (rendered == null) return;

            try
            {
                var printDialog = new System.Windows.Controls.PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    var drawingVisual = new DrawingVisual();
                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        double maxWidth = printDialog.PrintableAreaWidth;
                        double maxHeight = printDialog.PrintableAreaHeight;
                        // The rendered image is stretched to exactly the printable width and
                        // height from the dialog.
                        dc.DrawImage(rendered, new Rect(0, 0, maxWidth, maxHeight));
                    }

                    printDialog.PrintVisual(drawingVisual, "WeeShot Ekran Parçası");
                }
            }
            catch (Exception ex)
            {
                // Failures while opening the dialog, drawing or printing are all shown in a
                // message box instead of being thrown.
                MessageBox.Show("Yazdırma hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Masking for Ctrl alone means Ctrl+Shift+C still counts as Ctrl+C.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Escape closes the window whatever modifiers are held.
            if (e.Key == Key.Escape)
            {
                Close();
            }
            else if (ctrl && e.Key == Key.C)
            {
                // Marking the key handled stops further processing of it, such as by a focused
                // control, before the copy handler runs.
                e.Handled = true;
                BtnCopy_Click(this, new RoutedEventArgs());
            }
            else if (ctrl && e.Key == Key.S)
            {
                e.Handled = true;
                BtnSave_Click(this, new RoutedEventArgs());
            }
            else if (ctrl && e.Key == Key.P)
            {
                e.Handled = true;
                BtnPrint_Click(this, new RoutedEventArgs());
            }
            else if (ctrl && e.Key == Key.Z)
            {
                e.Handled = true;
                SnipCanvas.Undo();
            }
            else if (ctrl && e.Key == Key.Y)
            {
                e.Handled = true;
                SnipCanvas.Redo();
            }
        }
    }
}
