/*
 * Stores the application settings as settings.json in roaming ApplicationData\WeeShot and loads
 * them as soon as it is constructed. LoadSettings repairs the save folders and hotkeys after
 * reading, creates the save folders, and writes the file back only if something was changed. When
 * the file is missing or unreadable it falls back to a default AppSettings instance. SaveSettings
 * passes write failures to the caller, while ApplyStartupSettings mirrors the RunAtWindowsStartup
 * flag into the per-user Run registry key.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using ElteVo.Core.Models;
using ElteVo.Core.Services;

namespace ElteVo.Storage;

public class SettingsService : ISettingsService
{
    // Win32 virtual-key codes and hotkey modifier flags
    private const int VkSnapshot = 0x2C;
    private const int VkP = 0x50;
    private const int VkR = 0x52;
    private const int ModControl = 0x0002;
    private const int ModShift = 0x0004;

    private readonly string _settingsFilePath;
    /// <summary>
    /// Starts as defaults so CurrentSettings is never null, even before loading.
    /// </summary>
    private AppSettings _currentSettings = new();

    public SettingsService()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string appFolder = Path.Combine(appData, "WeeShot");
        if (!Directory.Exists(appFolder))
        {
            Directory.CreateDirectory(appFolder);
        }
        _settingsFilePath = Path.Combine(appFolder, "settings.json");

        // Settings are ready once the constructor returns; CurrentSettings then returns this same
        // object, which callers edit before calling SaveSettings.
        LoadSettings();
    }

    public AppSettings CurrentSettings => _currentSettings;

    public void LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                string json = File.ReadAllText(_settingsFilePath);
                // A file holding just "null" deserialises to null and takes the default path
                // below.
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                if (settings != null)
                {
                    _currentSettings = settings;

                    bool modified = false;

                    // Ensure defaults are correctly initialized for new users or empty fields
                    if (string.IsNullOrEmpty(_currentSettings.AutoSaveDirectory) ||
                        _currentSettings.AutoSaveDirectory.Contains("ElteVo", StringComparison.OrdinalIgnoreCase) ||
                        _currentSettings.AutoSaveDirectory.Contains("SakShot", StringComparison.OrdinalIgnoreCase))
                    {
                        // An empty path, or one containing "ElteVo" or "SakShot" in any letter
                        // case, is replaced with a WeeShot folder under the user's Pictures
                        // folder.
                        _currentSettings.AutoSaveDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "WeeShot");
                        modified = true;
                    }

                    if (string.IsNullOrEmpty(_currentSettings.VideoSaveDirectory) ||
                        _currentSettings.VideoSaveDirectory.Contains("ElteVo", StringComparison.OrdinalIgnoreCase) ||
                        _currentSettings.VideoSaveDirectory.Contains("SakShot", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same rule as for images, but the replacement goes under the user's
                        // Videos folder.
                        _currentSettings.VideoSaveDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "WeeShot");
                        modified = true;
                    }

                    if (_currentSettings.RegionCaptureHotkey == null || 
                        (_currentSettings.RegionCaptureHotkey.Key == VkSnapshot && _currentSettings.RegionCaptureHotkey.Modifier == 0))
                    {
                        _currentSettings.RegionCaptureHotkey = new HotkeyConfig { Key = VkP, Modifier = ModControl | ModShift };
                        modified = true;
                    }

                    // Any hotkey with key code 0 counts as unset and becomes Ctrl+Shift+R.
                    if (_currentSettings.VideoRecordHotkey == null || _currentSettings.VideoRecordHotkey.Key == 0)
                    {
                        _currentSettings.VideoRecordHotkey = new HotkeyConfig { Key = VkR, Modifier = ModControl | ModShift };
                        modified = true;
                    }

                    // Ensure directory exists
                    try
                    {
                        if (!Directory.Exists(_currentSettings.AutoSaveDirectory))
                        {
                            Directory.CreateDirectory(_currentSettings.AutoSaveDirectory);
                        }
                        if (!Directory.Exists(_currentSettings.VideoSaveDirectory))
                        {
                            Directory.CreateDirectory(_currentSettings.VideoSaveDirectory);
                        }
                    }
                    catch { }

                    // A failed write-back keeps the loaded settings; the next save writes them.
                    if (modified)
                    {
                        try { SaveSettings(); } catch { }
                    }

                    // Returning here skips the fallback below, which would otherwise replace the
                    // loaded settings.
                    return;
                }
            }
        }
        catch (Exception)
        {
        }

        // If loading fails, initialize with defaults
        _currentSettings = new AppSettings();
        try
        {
            // A failure here is ignored, so the defaults stay in use even if a folder cannot be
            // created.
            if (!Directory.Exists(_currentSettings.AutoSaveDirectory))
            {
                Directory.CreateDirectory(_currentSettings.AutoSaveDirectory);
            }
            if (!Directory.Exists(_currentSettings.VideoSaveDirectory))
            {
                Directory.CreateDirectory(_currentSettings.VideoSaveDirectory);
            }
        }
        catch { }

        // An existing file that could not be read is kept, so the stored settings are not lost
        // to the defaults.
        if (!File.Exists(_settingsFilePath))
        {
            try { SaveSettings(); } catch { }
        }
    }

    public void SaveSettings()
    {
        try
        {
            // Indented JSON keeps the file readable when edited by hand.
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(_currentSettings, options);
            // Writes in place with no temporary file; a crash mid-write can leave a truncated
            // settings.json, which LoadSettings then keeps while it runs on the defaults.
            File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception)
        {
            // A failed write reaches the caller, so nobody takes the settings as stored.
            throw;
        }
    }

    public void ApplyStartupSettings()
    {
        try
        {
            string runKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // Opened writable under HKEY_CURRENT_USER, so no elevation is needed; if the key is
            // missing nothing changes.
            using (var key = Registry.CurrentUser.OpenSubKey(runKeyPath, true))
            {
                if (key != null)
                {
                    string executablePath = ProcessPathHelper.GetExecutablePath();
                    if (_currentSettings.RunAtWindowsStartup)
                    {
                        // The quotes keep a path containing spaces in one piece, and --startup
                        // lets the program tell a startup launch from a manual one.
                        key.SetValue("WeeShot", $"\"{executablePath}\" --startup");
                    }
                    else
                    {
                        // Passing false means an absent value is not an error.
                        key.DeleteValue("WeeShot", false);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Helper class to resolve the executable path accurately in .NET Core / .NET 8 environments.
/// </summary>
public static class ProcessPathHelper
{
    public static string GetExecutablePath()
    {
        // Environment.ProcessPath can be null, and Assembly.Location is empty for single-file
        // apps, so an empty string is the last fallback.
        return Environment.ProcessPath ?? System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty;
    }
}
