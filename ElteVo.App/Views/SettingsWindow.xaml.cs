/*
 * Backs a settings dialog that edits the application's settings through a working copy rather than
 * the live object. The constructor copies the coordinator's current settings into that copy,
 * giving each hotkey a fresh object. Window_Loaded pushes the copy into checkboxes, combo boxes
 * and text boxes, mapping stored strings and numbers to fixed combo indices. While the dialog is
 * open, edits live only in the controls, and each hotkey box keeps its chosen combination as a
 * HotkeyConfig in its Tag. On save, the controls are read back into the copy, and the copy is
 * written field by field onto the live settings. The settings are then saved, startup settings
 * applied and global hotkeys registered again; cancel just closes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WpfKey = System.Windows.Input.Key;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;
using WpfMessageBox = System.Windows.MessageBox;
using ElteVo.Core.Models;

namespace ElteVo.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Source of the settings, session and hotkey services used by loading, the temp-folder buttons
    /// and saving.
    /// </summary>
    private readonly AppCoordinator _coordinator;
    /// <summary>
    /// Working copy filled in the constructor; it only receives the user's edits when Save is
    /// pressed, so the live settings stay untouched until then.
    /// </summary>
    private readonly AppSettings _tempSettings;

    public SettingsWindow(AppCoordinator coordinator)
    {
        InitializeComponent();
        _coordinator = coordinator;

        // Ayarlarımızın geçici bir nüshasını/kopyasını oluşturuyoruz
        var currentSettings = _coordinator.SettingsService.CurrentSettings;
        // Hotkeys get new HotkeyConfig objects instead of shared references, so the objects placed
        // in the hotkey boxes' Tag are not the ones held by the live settings. Language,
        // JpgQuality, DefaultCaptureMode, DefaultVideoArea and EscClosesWindow are copied here,
        // but the Save handler never writes them back, so this window leaves them as they are.
        _tempSettings = new AppSettings
        {
            RunAtWindowsStartup = currentSettings.RunAtWindowsStartup,
            StartInSystemTray = currentSettings.StartInSystemTray,
            Language = currentSettings.Language,
            Theme = currentSettings.Theme,
            EnableNotifications = currentSettings.EnableNotifications,
            CheckForUpdates = currentSettings.CheckForUpdates,
            DefaultCaptureMode = currentSettings.DefaultCaptureMode,
            OpenEditorAfterCapture = currentSettings.OpenEditorAfterCapture,
            AutoCopyClipboard = currentSettings.AutoCopyClipboard,
            AutoSave = currentSettings.AutoSave,
            AutoSaveDirectory = currentSettings.AutoSaveDirectory,
            DefaultImageFormat = currentSettings.DefaultImageFormat,
            JpgQuality = currentSettings.JpgQuality,
            IncludeCursorInScreenshot = currentSettings.IncludeCursorInScreenshot,
            PlayCaptureSound = currentSettings.PlayCaptureSound,
            NewWindowAlwaysOnTop = currentSettings.NewWindowAlwaysOnTop,
            DefaultVideoArea = currentSettings.DefaultVideoArea,
            VideoFps = currentSettings.VideoFps,
            VideoQuality = currentSettings.VideoQuality,
            RecordSystemAudio = currentSettings.RecordSystemAudio,
            RecordMicrophoneAudio = currentSettings.RecordMicrophoneAudio,
            ShowCursorInVideo = currentSettings.ShowCursorInVideo,
            HighlightMouseClicks = currentSettings.HighlightMouseClicks,
            VideoSaveDirectory = currentSettings.VideoSaveDirectory,
            CountdownSeconds = currentSettings.CountdownSeconds,
            RegionCaptureHotkey = new HotkeyConfig 
            { 
                Key = currentSettings.RegionCaptureHotkey.Key, 
                Modifier = currentSettings.RegionCaptureHotkey.Modifier 
            },
            WindowCaptureHotkey = new HotkeyConfig 
            { 
                Key = currentSettings.WindowCaptureHotkey.Key, 
                Modifier = currentSettings.WindowCaptureHotkey.Modifier 
            },
            ScreenCaptureHotkey = new HotkeyConfig 
            { 
                Key = currentSettings.ScreenCaptureHotkey.Key, 
                Modifier = currentSettings.ScreenCaptureHotkey.Modifier 
            },
            VideoRecordHotkey = new HotkeyConfig 
            { 
                Key = currentSettings.VideoRecordHotkey.Key, 
                Modifier = currentSettings.VideoRecordHotkey.Modifier 
            },
            TempSessionRetentionDays = currentSettings.TempSessionRetentionDays,
            DeleteTempOnExit = currentSettings.DeleteTempOnExit,
            EscClosesWindow = currentSettings.EscClosesWindow
        };
    }

    /// <summary>
    /// Control values set here are the only edit state until Save. Each combo mapping must stay the
    /// exact inverse of the matching switch expression in BtnSave_Click, or a value would change
    /// just by opening and saving.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Genel Ayarları Yükle
        ChkStartup.IsChecked = _tempSettings.RunAtWindowsStartup;
        ChkTray.IsChecked = _tempSettings.StartInSystemTray;
        ChkNotifications.IsChecked = _tempSettings.EnableNotifications;
        ChkUpdates.IsChecked = _tempSettings.CheckForUpdates;
        
        // Any theme other than Dark or Light, for example an unknown name, selects index 2, which
        // Save turns into "System".
        switch (_tempSettings.Theme)
        {
            case "Dark": CbTheme.SelectedIndex = 0; break;
            case "Light": CbTheme.SelectedIndex = 1; break;
            default: CbTheme.SelectedIndex = 2; break;
        }

        // Ekran Alıntısı Ayarları Yükle
        ChkEditorAfter.IsChecked = _tempSettings.OpenEditorAfterCapture;
        ChkAutoCopy.IsChecked = _tempSettings.AutoCopyClipboard;
        ChkPlaySound.IsChecked = _tempSettings.PlayCaptureSound;
        ChkIncludeCursor.IsChecked = _tempSettings.IncludeCursorInScreenshot;
        ChkAlwaysOnTopNew.IsChecked = _tempSettings.NewWindowAlwaysOnTop;
        ChkAutoSave.IsChecked = _tempSettings.AutoSave;
        TxtAutoSaveDir.Text = _tempSettings.AutoSaveDirectory;
        
        // ToUpper makes the match case-insensitive, so "png" selects index 0; any other name, e.g.
        // "JPEG", falls to index 2 and would be saved as "BMP".
        switch (_tempSettings.DefaultImageFormat.ToUpper())
        {
            case "PNG": CbFormat.SelectedIndex = 0; break;
            case "JPG": CbFormat.SelectedIndex = 1; break;
            default: CbFormat.SelectedIndex = 2; break;
        }
        
        // Set directly from the stored value so the panel matches the checkbox without depending
        // on whether a checkbox event fired while loading.
        AutoSavePanel.Visibility = _tempSettings.AutoSave ? Visibility.Visible : Visibility.Collapsed;

        // Sesli Kayıt Ayarları Yükle
        ChkRecordMic.IsChecked = _tempSettings.RecordMicrophoneAudio;
        ChkRecordSystemAudio.IsChecked = _tempSettings.RecordSystemAudio;
        ChkVideoCursor.IsChecked = _tempSettings.ShowCursorInVideo;
        ChkVideoClicks.IsChecked = _tempSettings.HighlightMouseClicks;
        // Only exactly 30 picks index 0; any other rate, e.g. 24, selects index 1 and is saved
        // back as 60.
        CbFps.SelectedIndex = _tempSettings.VideoFps == 30 ? 0 : 1;
        
        switch (_tempSettings.VideoQuality)
        {
            case "High": CbQuality.SelectedIndex = 0; break;
            case "Medium": CbQuality.SelectedIndex = 1; break;
            default: CbQuality.SelectedIndex = 2; break;
        }

        // Unlisted values fall back to index 1: a stored 7 shows as the 3-second entry and is
        // saved as 3.
        switch (_tempSettings.CountdownSeconds)
        {
            case 0: CbCountdown.SelectedIndex = 0; break;
            case 3: CbCountdown.SelectedIndex = 1; break;
            case 5: CbCountdown.SelectedIndex = 2; break;
            case 10: CbCountdown.SelectedIndex = 3; break;
            default: CbCountdown.SelectedIndex = 1; break;
        }

        TxtVideoSaveDir.Text = _tempSettings.VideoSaveDirectory;

        // Klavye Kısayolları Yükle
        BindHotkeyTextBox(TxtHotkeyRegion, _tempSettings.RegionCaptureHotkey);
        BindHotkeyTextBox(TxtHotkeyWindow, _tempSettings.WindowCaptureHotkey);
        BindHotkeyTextBox(TxtHotkeyScreen, _tempSettings.ScreenCaptureHotkey);
        BindHotkeyTextBox(TxtHotkeyVideo, _tempSettings.VideoRecordHotkey);

        // Geçici Kayıtlar & Yedekler Ayarları
        ChkDeleteTempOnExit.IsChecked = _tempSettings.DeleteTempOnExit;
        // Retention days outside 1, 3, 7, 14 and 30 select the 7-day entry, e.g. 2 days is shown
        // and saved as 7.
        switch (_tempSettings.TempSessionRetentionDays)
        {
            case 1: CbRetention.SelectedIndex = 0; break;
            case 3: CbRetention.SelectedIndex = 1; break;
            case 7: CbRetention.SelectedIndex = 2; break;
            case 14: CbRetention.SelectedIndex = 3; break;
            case 30: CbRetention.SelectedIndex = 4; break;
            default: CbRetention.SelectedIndex = 2; break;
        }
    }

    /// <summary>
    /// Shows the configuration's own string form and stores the object itself in Tag, where
    /// TxtHotkey_PreviewKeyDown replaces it and BtnSave_Click casts it back.
    /// </summary>
    private void BindHotkeyTextBox(TextBox textBox, HotkeyConfig config)
    {
        textBox.Text = config.ToString();
        textBox.Tag = config;
    }

    /// <summary>
    /// List item i selects tab i, so the navigation list and the tab control must keep the same
    /// order. The handler can run while InitializeComponent is still building the tree, before
    /// SettingsTabControl is set; the null check skips that call.
    /// </summary>
    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SettingsTabControl == null) return;
        SettingsTabControl.SelectedIndex = NavigationList.SelectedIndex;
    }

    /// <summary>
    /// Reads IsChecked instead of assuming checked, so the same handler can serve both checking and
    /// unchecking. The null guard covers calls made before AutoSavePanel exists during
    /// initialization.
    /// </summary>
    private void ChkAutoSave_Checked(object sender, RoutedEventArgs e)
    {
        if (AutoSavePanel != null)
        {
            AutoSavePanel.Visibility = ChkAutoSave.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Uses the Windows Forms folder dialog, disposed by the using declaration. On cancel the box
    /// keeps its old text, and nothing reaches the settings until Save.
    /// </summary>
    private void BtnSelectDir_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog();
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            TxtAutoSaveDir.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Same pattern as the auto-save folder picker, filling the video folder box instead.
    /// </summary>
    private void BtnSelectVideoDir_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog();
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            TxtVideoSaveDir.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Turns the pressed key combination into a HotkeyConfig shown in the sending box and stored in
    /// its Tag.
    /// </summary>
    private void TxtHotkey_PreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        // Marked handled first, even for modifier-only presses, so no key press types characters
        // into the box or moves focus away.
        e.Handled = true;
        var textBox = (TextBox)sender;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == WpfKey.System ? e.SystemKey : e.Key;

        // Modifier tuşlarını tek başına basıldığında yakalama
        if (key == WpfKey.LeftCtrl || key == WpfKey.RightCtrl ||
            key == WpfKey.LeftAlt || key == WpfKey.RightAlt ||
            key == WpfKey.LeftShift || key == WpfKey.RightShift ||
            key == WpfKey.LWin || key == WpfKey.RWin)
        {
            // A lone modifier leaves text and Tag unchanged, so the previous combination stays
            // until a non-modifier key arrives.
            return;
        }

        // Converts the WPF key to a Win32 virtual-key code, the form stored in HotkeyConfig.Key.
        var virtKey = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        // Modifier bits are read from the live keyboard state, not from the event: Alt 1, Ctrl 2,
        // Shift 4, Win 8. These are the same values as the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT
        // and MOD_WIN flags. Ctrl+Shift+S gives 2 | 4 = 6; a key pressed with no modifier held
        // gives 0 and is accepted as is.
        int modifiers = 0;

        if (System.Windows.Input.Keyboard.IsKeyDown(WpfKey.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(WpfKey.RightCtrl))
        {
            modifiers |= 2;
        }
        if (System.Windows.Input.Keyboard.IsKeyDown(WpfKey.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(WpfKey.RightAlt))
        {
            modifiers |= 1;
        }
        if (System.Windows.Input.Keyboard.IsKeyDown(WpfKey.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(WpfKey.RightShift))
        {
            modifiers |= 4;
        }
        if (System.Windows.Input.Keyboard.IsKeyDown(WpfKey.LWin) || System.Windows.Input.Keyboard.IsKeyDown(WpfKey.RWin))
        {
            modifiers |= 8;
        }

        // A new object is built for each press, so the earlier Tag value is replaced, never edited
        // in place.
        var tempConfig = new HotkeyConfig { Key = virtKey, Modifier = modifiers };
        textBox.Text = tempConfig.ToString();
        textBox.Tag = tempConfig;
    }

    /// <summary>
    /// Opens the session root in Explorer, quoting the path so folders with spaces work. A missing
    /// folder is skipped silently, and exceptions from the check or the process start are shown in
    /// a message box instead of propagating.
    /// </summary>
    private void BtnOpenTemp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var root = _coordinator.SessionService.SessionRootPath;
            if (Directory.Exists(root))
            {
                System.Diagnostics.Process.Start("explorer.exe", $"\"{root}\"");
            }
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show("Klasör açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks for confirmation and clears sessions only on Yes; an exception from ClearAllSessions is
    /// not caught here.
    /// </summary>
    private void BtnClearTemp_Click(object sender, RoutedEventArgs e)
    {
        var result = WpfMessageBox.Show("Bütün geçici oturum dosyalarını silmek istediğinizden emin misiniz? Açık olan pencerelerin oturum verileri de temizlenecektir.", "WeeShot", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            _coordinator.SessionService.ClearAllSessions();
            WpfMessageBox.Show("Geçici dosyalar temizlendi.", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Closing without reading the controls discards every edit, since only Save copies them out of
    /// the window.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Reads the controls into the working copy, then copies that onto the live settings object. It
    /// then saves, applies startup settings and re-registers global hotkeys in that order, so
    /// registration sees the updated values.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _tempSettings.RunAtWindowsStartup = ChkStartup.IsChecked == true;
            _tempSettings.StartInSystemTray = ChkTray.IsChecked == true;
            _tempSettings.EnableNotifications = ChkNotifications.IsChecked == true;
            _tempSettings.CheckForUpdates = ChkUpdates.IsChecked == true;
            // Inverse of the theme switch in Window_Loaded; index 2 or no selection (-1) gives
            // "System".
            _tempSettings.Theme = CbTheme.SelectedIndex switch
            {
                0 => "Dark",
                1 => "Light",
                _ => "System"
            };

            _tempSettings.OpenEditorAfterCapture = ChkEditorAfter.IsChecked == true;
            _tempSettings.AutoCopyClipboard = ChkAutoCopy.IsChecked == true;
            _tempSettings.PlayCaptureSound = ChkPlaySound.IsChecked == true;
            _tempSettings.IncludeCursorInScreenshot = ChkIncludeCursor.IsChecked == true;
            _tempSettings.NewWindowAlwaysOnTop = ChkAlwaysOnTopNew.IsChecked == true;
            _tempSettings.AutoSave = ChkAutoSave.IsChecked == true;
            _tempSettings.AutoSaveDirectory = TxtAutoSaveDir.Text;
            _tempSettings.DefaultImageFormat = CbFormat.SelectedIndex switch
            {
                0 => "PNG",
                1 => "JPG",
                _ => "BMP"
            };

            _tempSettings.RecordMicrophoneAudio = ChkRecordMic.IsChecked == true;
            _tempSettings.RecordSystemAudio = ChkRecordSystemAudio.IsChecked == true;
            _tempSettings.ShowCursorInVideo = ChkVideoCursor.IsChecked == true;
            _tempSettings.HighlightMouseClicks = ChkVideoClicks.IsChecked == true;
            // Any index other than 0, including no selection, saves 60.
            _tempSettings.VideoFps = CbFps.SelectedIndex == 0 ? 30 : 60;
            _tempSettings.VideoQuality = CbQuality.SelectedIndex switch
            {
                0 => "High",
                1 => "Medium",
                _ => "Low"
            };

            _tempSettings.CountdownSeconds = CbCountdown.SelectedIndex switch
            {
                0 => 0,
                1 => 3,
                2 => 5,
                3 => 10,
                _ => 3
            };

            _tempSettings.VideoSaveDirectory = TxtVideoSaveDir.Text;
            // The casts rely on Tag holding a HotkeyConfig, as set by BindHotkeyTextBox on load or
            // by a captured key press.
            _tempSettings.RegionCaptureHotkey = (HotkeyConfig)TxtHotkeyRegion.Tag;
            _tempSettings.WindowCaptureHotkey = (HotkeyConfig)TxtHotkeyWindow.Tag;
            _tempSettings.ScreenCaptureHotkey = (HotkeyConfig)TxtHotkeyScreen.Tag;
            _tempSettings.VideoRecordHotkey = (HotkeyConfig)TxtHotkeyVideo.Tag;

            _tempSettings.DeleteTempOnExit = ChkDeleteTempOnExit.IsChecked == true;
            _tempSettings.TempSessionRetentionDays = CbRetention.SelectedIndex switch
            {
                0 => 1,
                1 => 3,
                2 => 7,
                3 => 14,
                4 => 30,
                _ => 7
            };

            // Global ayarlara tempSettings'teki değerleri aktarıyoruz
            var settings = _coordinator.SettingsService.CurrentSettings;
            // Fields are copied one by one onto the object returned by SettingsService. If an
            // exception is thrown after this point, the fields already assigned stay changed even
            // though the error box appears and the window remains open.
            settings.RunAtWindowsStartup = _tempSettings.RunAtWindowsStartup;
            settings.StartInSystemTray = _tempSettings.StartInSystemTray;
            settings.EnableNotifications = _tempSettings.EnableNotifications;
            settings.CheckForUpdates = _tempSettings.CheckForUpdates;
            settings.Theme = _tempSettings.Theme;
            settings.OpenEditorAfterCapture = _tempSettings.OpenEditorAfterCapture;
            settings.AutoCopyClipboard = _tempSettings.AutoCopyClipboard;
            settings.PlayCaptureSound = _tempSettings.PlayCaptureSound;
            settings.IncludeCursorInScreenshot = _tempSettings.IncludeCursorInScreenshot;
            settings.NewWindowAlwaysOnTop = _tempSettings.NewWindowAlwaysOnTop;
            settings.AutoSave = _tempSettings.AutoSave;
            settings.AutoSaveDirectory = _tempSettings.AutoSaveDirectory;
            settings.DefaultImageFormat = _tempSettings.DefaultImageFormat;
            settings.RecordMicrophoneAudio = _tempSettings.RecordMicrophoneAudio;
            settings.RecordSystemAudio = _tempSettings.RecordSystemAudio;
            settings.ShowCursorInVideo = _tempSettings.ShowCursorInVideo;
            settings.HighlightMouseClicks = _tempSettings.HighlightMouseClicks;
            settings.VideoFps = _tempSettings.VideoFps;
            settings.VideoQuality = _tempSettings.VideoQuality;
            settings.CountdownSeconds = _tempSettings.CountdownSeconds;
            settings.VideoSaveDirectory = _tempSettings.VideoSaveDirectory;
            // The hotkey objects from the boxes' Tag are assigned directly, so the live settings
            // now share those instances with this window.
            settings.RegionCaptureHotkey = _tempSettings.RegionCaptureHotkey;
            settings.WindowCaptureHotkey = _tempSettings.WindowCaptureHotkey;
            settings.ScreenCaptureHotkey = _tempSettings.ScreenCaptureHotkey;
            settings.VideoRecordHotkey = _tempSettings.VideoRecordHotkey;
            settings.DeleteTempOnExit = _tempSettings.DeleteTempOnExit;
            settings.TempSessionRetentionDays = _tempSettings.TempSessionRetentionDays;

            _coordinator.SettingsService.SaveSettings();
            _coordinator.SettingsService.ApplyStartupSettings();

            // Windows sistem seviyesindeki (global) hotkey'leri yeniden kaydet
            var interopHelper = new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow);
            // Hotkeys are registered against the main window's handle, not this dialog's, and
            // receive the live settings object just updated.
            _coordinator.HotkeyService.RegisterHotkeys(interopHelper.Handle, settings);

            // The success message and Close run only if every step above finished. On an exception
            // the catch shows the message, and the dialog stays open for another try.
            WpfMessageBox.Show("Ayarlar kaydedildi ve uygulandı.", "ElteVo", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            WpfMessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
