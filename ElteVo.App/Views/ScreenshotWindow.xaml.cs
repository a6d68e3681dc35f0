/*
 * Edits one captured image in a WPF window. On load it reads the session's image file without
 * locking it and hands it, with any saved annotations, to the editor canvas. It then sizes and
 * centers the window on the work area and selects a starting tool that the coordinator may have
 * queued. Canvas change events flow back into the CaptureSession: its modified and saved flags and
 * its annotations are written through the session service after each edit, and they also drive the
 * unsaved marker and the title. A crop replaces the held bitmap, shifts every annotation point by
 * the crop origin and re-initializes the canvas. Save, copy and print all use the canvas's
 * rendered bitmap, and closing asks for confirmation while the session is modified but not saved.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ElteVo.Core.Models;
using ElteVo.Core.Services;
using ElteVo.Editor;

namespace ElteVo.App.Views;

public partial class ScreenshotWindow : Window
{
    private readonly AppCoordinator _coordinator;
    /// <summary>
    /// Shared state for this window: the session's flags, annotations, size and saved path are
    /// changed here and persisted with _sessionService.SaveSessionMetadata.
    /// </summary>
    private readonly CaptureSession _session;
    private readonly ISessionService _sessionService;
    private readonly IFileStorageService _fileStorageService;
    private readonly IClipboardService _clipboardService;

    /// <summary>
    /// Rotation in degrees, stepped by 90 and wrapped, so it is always 0, 90, 180 or 270.
    /// </summary>
    private int _rotationAngle = 0;
    /// <summary>
    /// Scale mirrored into CanvasScale; SetZoom keeps it within 0.1–3.0, and Ctrl+0 writes 1.0
    /// directly.
    /// </summary>
    private double _currentZoom = 1.0;
    /// <summary>
    /// The bitmap the canvas was last initialized with; after a crop it is the cropped version, so
    /// fitting and crop bounds refer to the current image.
    /// </summary>
    private BitmapSource? _originalImage;

    public ScreenshotWindow(AppCoordinator coordinator, CaptureSession session)
    {
        InitializeComponent();
        _coordinator = coordinator;
        _session = session;
        _sessionService = coordinator.SessionService;

        // Both services come from the application's provider; a null provider or a missing
        // registration throws here, so the window cannot be built without them.
        _fileStorageService = ((App)App.Current).ServiceProvider?.GetService(typeof(IFileStorageService)) as IFileStorageService ?? throw new InvalidOperationException();
        _clipboardService = ((App)App.Current).ServiceProvider?.GetService(typeof(IClipboardService)) as IClipboardService ?? throw new InvalidOperationException();

        // The window's Tag is set to its session, so the session can be reached from the window
        // object.
        this.Tag = _session;
        // The toggle and Topmost start from the same setting, so the button matches the real state
        // from the start.
        AlwaysOnTopBtn.IsChecked = _coordinator.SettingsService.CurrentSettings.NewWindowAlwaysOnTop;
        this.Topmost = _coordinator.SettingsService.CurrentSettings.NewWindowAlwaysOnTop;
        UpdateTitle();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing file shows an error and closes the window; any exception from loading or
            // initializing is handled the same way.
            string path = _session.SourceImagePath!;
            if (File.Exists(path))
            {
                _originalImage = ImageFileConverter.LoadBitmapWithoutLocking(path);

                EditorCanvas.Initialize(_originalImage);
                // These handlers are subscribed once, after the first Initialize; the crop handler
                // re-initializes the canvas later without subscribing again.
                EditorCanvas.HasChangesChanged += OnCanvasEdited;
                EditorCanvas.ImageCropped += OnCanvasImageCropped;

                // Restores annotations kept in the session; a null or empty list leaves the canvas
                // with the bare image.
                if (_session.Annotations != null && _session.Annotations.Count > 0)
                {
                    EditorCanvas.LoadAnnotations(_session.Annotations);
                }

                // The window may not be laid out yet at this point, which is why
                // FitContentToViewport falls back to Width and Height when the actual size is
                // zero.
                FitWindowAndContentToImage();
                SelectInitialTool();
            }
            else
            {
                MessageBox.Show("Görüntü dosyası bulunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Dosya yüklenemedi: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void SelectInitialTool()
    {
        // The queued tool is consumed once: clearing it means the next window falls back to Pen
        // unless the coordinator sets it again.
        string toolName = _coordinator.PendingInitialTool ?? "Pen";
        _coordinator.PendingInitialTool = null;

        // Names match exactly; "Highlighter" and "Marker" share one button, and any other name
        // falls to Pen.
        Button targetBtn = toolName switch
        {
            "Line" => BtnLine,
            "Arrow" => BtnArrow,
            "Rectangle" => BtnRect,
            "Ellipse" => BtnEllipse,
            "Text" => BtnText,
            "Highlighter" or "Marker" => BtnHighlighter,
            "Number" => BtnNumber,
            "Blur" => BtnBlur,
            "Crop" => BtnCrop,
            "Eraser" => BtnEraser,
            _ => BtnPen
        };

        // The tool value comes from the button's Tag, not from toolName; an unparsable Tag selects
        // Pen while the target button is still highlighted.
        if (targetBtn.Tag is string tagStr && Enum.TryParse(tagStr, out AnnotationType type))
        {
            EditorCanvas.ActiveTool = type;
        }
        else
        {
            EditorCanvas.ActiveTool = AnnotationType.Pen;
        }

        SetActiveToolButton(targetBtn);
    }

    private void FitWindowAndContentToImage()
    {
        if (_originalImage == null) return;

        double imgW = _originalImage.PixelWidth;
        double imgH = _originalImage.PixelHeight;

        Rect workArea = SystemParameters.WorkArea;
        double borderOverhead = 24.0;
        double bottomMargin = 75.0;

        // Example: on a 1920x1040 work area the maximum is 1804.8 by 956.8; an 800x600 capture
        // asks for 844 by 695 and fits, while a 300x200 capture is raised to the 680x460 minimum.
        double maxAvailW = workArea.Width * 0.94;
        double maxAvailH = workArea.Height * 0.92;

        double minW = 680;
        double minH = 460;

        double reqWinW = Math.Clamp(imgW + borderOverhead + 20, minW, maxAvailW);
        double reqWinH = Math.Clamp(imgH + bottomMargin + 20, minH, maxAvailH);

        this.Width = reqWinW;
        this.Height = reqWinH;

        // Centered inside the work area and offset by its Left and Top.
        this.Left = workArea.Left + (workArea.Width - reqWinW) / 2.0;
        this.Top = workArea.Top + (workArea.Height - reqWinH) / 2.0;

        FitContentToViewport();
    }

    private void FitContentToViewport()
    {
        if (_originalImage == null) return;
        double imgW = _originalImage.PixelWidth;
        double imgH = _originalImage.PixelHeight;

        // The viewport is estimated by subtracting fixed chrome (30 across, 80 down) from the
        // window size, with a floor of 200.
        double viewportW = Math.Max(200, (this.ActualWidth > 0 ? this.ActualWidth : this.Width) - 30);
        double viewportH = Math.Max(200, (this.ActualHeight > 0 ? this.ActualHeight : this.Height) - 80);

        // Only images larger than the viewport are shrunk; smaller ones show at 100% and are never
        // enlarged.
        if (imgW > viewportW || imgH > viewportH)
        {
            double zoomW = viewportW / imgW;
            double zoomH = viewportH / imgH;
            double fitZoom = Math.Min(zoomW, zoomH);

            // Example: a 3000x2000 image in a 1200x800 window gives a 1170x720 viewport and
            // factors 0.39 and 0.36, so the fit is 0.36; the 0.1 floor matches SetZoom's lower
            // bound.
            fitZoom = Math.Round(Math.Min(1.0, fitZoom), 2);
            if (fitZoom < 0.1) fitZoom = 0.1;

            SetZoom(fitZoom);
        }
        else
        {
            SetZoom(1.0);
        }
    }

    private void OnCanvasEdited()
    {
        // An edit after a save leaves the saved file behind, so the capture is unsaved again.
        _session.IsSaved = false;
        OnCanvasHasChangesChanged();
    }

    private void OnCanvasHasChangesChanged()
    {
        // Every canvas change rewrites the session's annotations and metadata, so the stored
        // session follows edits before any explicit save.
        _session.IsModified = EditorCanvas.HasChanges;
        _session.Annotations = EditorCanvas.GetAnnotations();
        _sessionService.SaveSessionMetadata(_session);

        // The marker shows only while the session is modified and not saved.
        UnsavedTextBlock.Visibility = (_session.IsModified && !_session.IsSaved) ? Visibility.Visible : Visibility.Collapsed;
        UpdateTitle();
    }

    private void OnCanvasImageCropped(Int32Rect cropRect)
    {
        if (_originalImage == null) return;

        try
        {
            // Clamps the rectangle to the image. A negative origin shrinks the size by the
            // overhang, so x=-5, width=100 becomes x=0, width=95. An origin past the edge zeroes
            // the size, and any overhang on the right or bottom is trimmed.
            int x = cropRect.X;
            int y = cropRect.Y;
            int width = cropRect.Width;
            int height = cropRect.Height;

            if (x < 0) { width += x; x = 0; }
            if (y < 0) { height += y; y = 0; }
            if (x >= _originalImage.PixelWidth) { x = _originalImage.PixelWidth - 1; width = 0; }
            if (y >= _originalImage.PixelHeight) { y = _originalImage.PixelHeight - 1; height = 0; }
            if (x + width > _originalImage.PixelWidth) width = _originalImage.PixelWidth - x;
            if (y + height > _originalImage.PixelHeight) height = _originalImage.PixelHeight - y;

            cropRect = new Int32Rect(x, y, Math.Max(0, width), Math.Max(0, height));
            // A crop of 10 pixels or fewer on either side is dropped without notice, and this also
            // discards zero-size rectangles left by the clamping.
            if (cropRect.Width <= 10 || cropRect.Height <= 10) return;

            // CroppedBitmap uses the previous bitmap as its source, so repeated crops build on one
            // another.
            var cropped = new CroppedBitmap(_originalImage, cropRect);
            _originalImage = cropped;

            // Annotation coordinates are shifted in place by the crop origin: a point at (150,80)
            // after a crop at (100,50) becomes (50,30). Points that fall outside the new image are
            // kept.
            var annotations = EditorCanvas.GetAnnotations();
            foreach (var ann in annotations)
            {
                if (ann.StartPoint != null)
                {
                    ann.StartPoint.X -= cropRect.X;
                    ann.StartPoint.Y -= cropRect.Y;
                }
                if (ann.EndPoint != null)
                {
                    ann.EndPoint.X -= cropRect.X;
                    ann.EndPoint.Y -= cropRect.Y;
                }
                if (ann.Points != null)
                {
                    foreach (var p in ann.Points)
                    {
                        p.X -= cropRect.X;
                        p.Y -= cropRect.Y;
                    }
                }
            }

            // Initialize with the new bitmap first, then load the shifted annotations onto it.
            EditorCanvas.Initialize(_originalImage);
            EditorCanvas.LoadAnnotations(annotations);

            // The cropped image replaces the session's stored image, and Width and Height are
            // updated so the title shows the new size.
            _sessionService.SaveSessionImage(_session, _originalImage);
            _session.Width = _originalImage.PixelWidth;
            _session.Height = _originalImage.PixelHeight;
            _session.Annotations = annotations;
            _session.IsModified = true;
            _session.IsSaved = false;
            _sessionService.SaveSessionMetadata(_session);
            // Syncs the session from the canvas again and refreshes the unsaved marker and the
            // title.
            OnCanvasHasChangesChanged();

            // Crop acts once: afterwards Pen is selected through the same path a toolbar click
            // takes.
            BtnTool_Click(BtnPen, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kırpma hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateTitle()
    {
        // Width and Height come from the session, so they change only when the crop handler
        // updates them; the trailing " *" marks a modified but unsaved session.
        string title = $"WeeShot - Alınma Zamanı: {_session.CreatedAt:HH:mm:ss} ({_session.Width}x{_session.Height})";
        if (_session.IsModified && !_session.IsSaved) title += " *";
        this.Title = title;
        TitleTextBlock.Text = title;
    }

    private void BtnTool_Click(object sender, RoutedEventArgs e)
    {
        // Shared by the tool buttons: the tool is parsed from the button's Tag, and a sender
        // without a parsable Tag is ignored.
        if (sender is Button btn && btn.Tag is string toolStr && Enum.TryParse(toolStr, out AnnotationType type))
        {
            EditorCanvas.ActiveTool = type;
            SetActiveToolButton(btn);
        }
    }

    private void BtnEmoji_Click(object sender, RoutedEventArgs e)
    {
        // The Emoji tool is active before a choice is made, so the current emoji applies until the
        // picker sets a new one.
        EditorCanvas.ActiveTool = AnnotationType.Emoji;
        SetActiveToolButton(BtnEmoji);
        EmojiPopup.IsOpen = true;
    }

    private void BtnEmojiSelect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // Used when the clicked button's content is not an emoji text block.
            string emojiChar = "😊";
            if (btn.Content is Emoji.Wpf.TextBlock tb)
            {
                emojiChar = tb.Text;
            }

            EditorCanvas.CurrentEmoji = emojiChar;

            BtnEmoji.Content = new Emoji.Wpf.TextBlock { Text = emojiChar, FontSize = 16 };

            EmojiPopup.IsOpen = false;
        }
    }

    private void SetActiveToolButton(Button activeBtn)
    {
        // Climbs to the nearest StackPanel, trying the visual parent and then the logical parent.
        // It clears every button background beneath that panel before highlighting the active
        // button. If no StackPanel is found, only the highlight is applied and earlier highlights
        // stay.
        DependencyObject? current = activeBtn.Parent;
        while (current != null && current is not StackPanel)
        {
            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }
        if (current is StackPanel stack)
        {
            ResetButtonsBackground(stack);
        }
        // Semi-transparent blue highlight, alpha 160 of 255.
        activeBtn.Background = new SolidColorBrush(Color.FromArgb(160, 0, 122, 204));
    }

    private void ResetButtonsBackground(DependencyObject element)
    {
        // Visual children are used when the element has any; when it has none, a Panel's Children
        // collection is walked instead. Buttons themselves are not descended into.
        int count = VisualTreeHelper.GetChildrenCount(element);
        if (count > 0)
        {
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is Button btn)
                {
                    btn.Background = Brushes.Transparent;
                }
                else
                {
                    ResetButtonsBackground(child);
                }
            }
            return;
        }

        if (element is Panel wp)
        {
            foreach (UIElement child in wp.Children)
            {
                if (child is Button btn)
                {
                    btn.Background = Brushes.Transparent;
                }
                else
                {
                    ResetButtonsBackground(child);
                }
            }
        }
    }

    private void BtnColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string colorHex)
        {
            // The Tag must be a string BrushConverter can parse, such as "#FF0000", or
            // ConvertFromString throws; the brush and its hex text are kept together on the
            // canvas.
            var brush = (Brush)new BrushConverter().ConvertFromString(colorHex)!;
            EditorCanvas.CurrentBrush = brush;
            EditorCanvas.CurrentColorHex = colorHex;
        }
    }

    private void BtnCustomColor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.ColorDialog();
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // The Windows Forms dialog returns a System.Drawing color, so it is copied channel by
            // channel into a WPF Color.
            Color c = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
            var brush = new SolidColorBrush(c);
            EditorCanvas.CurrentBrush = brush;
            // The stored hex holds only RGB, for example #1E90FF, while the brush itself also
            // carries alpha.
            EditorCanvas.CurrentColorHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
    }

    private void BtnUndo_Click(object sender, RoutedEventArgs e) => EditorCanvas.Undo();
    private void BtnRedo_Click(object sender, RoutedEventArgs e) => EditorCanvas.Redo();
    private void BtnClear_Click(object sender, RoutedEventArgs e) => EditorCanvas.ClearAllAnnotations();

    private void BtnRotate_Click(object sender, RoutedEventArgs e)
    {
        if (_originalImage == null) return;
        _rotationAngle = (_rotationAngle + 90) % 360;

        // A new group is built each time from the current angle and the same CanvasScale instance,
        // so later zoom changes still apply. Rotation is only a layout transform on the container;
        // _originalImage and the session image are unchanged.
        CanvasContainer.LayoutTransform = new TransformGroup
        {
            Children = new TransformCollection
            {
                new RotateTransform(_rotationAngle),
                CanvasScale
            }
        };
    }

    private void BtnZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(0.1);
    private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(-0.1);

    private void SetZoom(double zoom)
    {
        // Clamped to 10%–300%; the label truncates to a whole percent, so 0.355 shows "35%".
        _currentZoom = Math.Clamp(zoom, 0.1, 3.0);
        CanvasScale.ScaleX = _currentZoom;
        CanvasScale.ScaleY = _currentZoom;
        ZoomTextBlock.Text = $"{(int)(_currentZoom * 100)}%";
    }

    private void ApplyZoom(double delta)
    {
        // Steps are added to the clamped value, so repeated zoom-in stops at 3.0 and zoom-out at
        // 0.1.
        SetZoom(_currentZoom + delta);
    }

    private void BtnFit_Click(object sender, RoutedEventArgs e)
    {
        FitContentToViewport();
    }

    private void ZoomTextBlock_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The label toggles: near 100% (within 0.05) it fits the image to the viewport, otherwise
        // it returns to 100%.
        if (Math.Abs(_currentZoom - 1.0) < 0.05)
        {
            FitContentToViewport();
        }
        else
        {
            SetZoom(1.0);
        }
    }

    private void CanvasScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl alone turns the wheel into zoom; marking the event handled stops the scroll
        // viewer from also scrolling.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            double delta = e.Delta > 0 ? 0.1 : -0.1;
            ApplyZoom(delta);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // A capture saved once is saved again to the same file, even after later edits.
        if (!string.IsNullOrEmpty(_session.SavedFilePath))
        {
            // The format is the existing file's extension without the dot, upper-cased, so
            // "shot.png" gives "PNG".
            SaveToPath(_session.SavedFilePath, System.IO.Path.GetExtension(_session.SavedFilePath).Replace(".", "").ToUpper());
        }
        else
        {
            BtnSaveAs_Click(sender, e);
        }
    }

    private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = _coordinator.SettingsService.CurrentSettings;
            string format = settings.DefaultImageFormat;
            // The default name and the dialog use the configured format in lower case; the format
            // actually written is the extension the dialog returns in selectedExt.
            string defaultFileName = _fileStorageService.GenerateDefaultFileName(format.ToLower(), false);
            string selectedExt;
            string? savePath = _fileStorageService.ShowSaveFileDialog(defaultFileName, format.ToLower(), out selectedExt);

            if (!string.IsNullOrEmpty(savePath))
            {
                SaveToPath(savePath, selectedExt);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kaydetme hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveToPath(string filePath, string format)
    {
        try
        {
            // The canvas renders the image and its annotations into one bitmap; the JPG quality
            // setting is passed whatever the format.
            var renderBmp = EditorCanvas.RenderToBitmap();
            bool ok = _fileStorageService.SaveImage(renderBmp, filePath, format, _coordinator.SettingsService.CurrentSettings.JpgQuality);
            // A false result leaves the session unsaved and shows nothing here.
            if (ok)
            {
                // After success the session keeps the path, so a later Save reuses it; metadata is
                // written, then the marker and title are refreshed.
                _session.IsSaved = true;
                _session.SavedFilePath = filePath;
                _sessionService.SaveSessionMetadata(_session);
                OnCanvasHasChangesChanged();

                MessageBox.Show("Başarıyla kaydedildi.", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Information);

                // The window closes only when KeepWindowAfterSave is off; IsSaved is already true,
                // so Window_Closing will not prompt.
                if (!_coordinator.SettingsService.CurrentSettings.KeepWindowAfterSave)
                {
                    this.Close();
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Dosya yazma hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var renderBmp = EditorCanvas.RenderToBitmap();
            _clipboardService.CopyImage(renderBmp);
            MessageBox.Show("Görüntü panoya kopyalandı.", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kopyalama hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var renderBmp = EditorCanvas.RenderToBitmap();
            var printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                // The render is measured against the printable area with uniform stretch, so it
                // scales to the page and keeps its aspect ratio.
                var img = new Image { Source = renderBmp, Stretch = Stretch.Uniform };
                img.Measure(new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight));
                img.Arrange(new Rect(new Point(0, 0), img.DesiredSize));
                printDialog.PrintVisual(img, "WeeShot Ekran Görüntüsü");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Yazdırma hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void AlwaysOnTopBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only this window's Topmost changes; the setting is not written.
        Topmost = AlwaysOnTopBtn.IsChecked == true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers are compared exactly, so Ctrl+Shift+S reaches only the Save As branch, and no
        // Ctrl branch fires when other modifiers are also held.
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        bool ctrlShift = Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift);

        if (ctrl && e.Key == Key.S)
        {
            e.Handled = true;
            BtnSave_Click(this, new RoutedEventArgs());
        }
        else if (ctrlShift && e.Key == Key.S)
        {
            e.Handled = true;
            BtnSaveAs_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.C)
        {
            e.Handled = true;
            BtnCopy_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.P)
        {
            e.Handled = true;
            BtnPrint_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.Z)
        {
            e.Handled = true;
            BtnUndo_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.Y)
        {
            e.Handled = true;
            BtnRedo_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.OemPlus)
        {
            e.Handled = true;
            BtnZoomIn_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.OemMinus)
        {
            e.Handled = true;
            BtnZoomOut_Click(this, new RoutedEventArgs());
        }
        else if (ctrl && e.Key == Key.D0)
        {
            e.Handled = true;
            // Sets 100% directly instead of going through SetZoom; the result is the same.
            _currentZoom = 1.0;
            CanvasScale.ScaleX = 1.0;
            CanvasScale.ScaleY = 1.0;
            ZoomTextBlock.Text = "100%";
        }
        else if (e.Key == Key.Escape)
        {
            // With EscClosesWindow off, Esc first switches back to Pen when another tool is
            // active. Once Pen is active, or when the setting is on, Esc closes the window.
            if (!_coordinator.SettingsService.CurrentSettings.EscClosesWindow)
            {
                if (EditorCanvas.ActiveTool != AnnotationType.Pen)
                {
                    BtnTool_Click(BtnPen, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }
            }
            Close();
        }
        else if (ctrl && e.Key == Key.W)
        {
            e.Handled = true;
            Close();
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Every close path comes through here; the prompt appears only while the session is
        // modified and unsaved, and answering No cancels the close.
        if (_session.IsModified && !_session.IsSaved)
        {
            var res = MessageBox.Show("Kaydedilmemiş değişiklikler var. Kaydetmeden kapatmak istiyor musunuz?", "WeeShot", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res == MessageBoxResult.No) e.Cancel = true;
        }
    }
}
