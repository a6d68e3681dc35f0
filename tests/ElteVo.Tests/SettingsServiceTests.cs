using System.Text.Json;
using ElteVo.Core.Models;
using ElteVo.Storage;
using Xunit;

namespace ElteVo.Tests;

/// <summary>
/// Points HOME at a new temporary profile for each test, with the folders that a real profile
/// has, so SettingsService reads and writes there and never in the real one.
/// </summary>
public class SettingsServiceTests : IDisposable
{
    private static readonly string[] ProfileVariables = { "HOME", "XDG_CONFIG_HOME" };
    private readonly Dictionary<string, string?> _savedVariables = new();
    private readonly string _home;

    public SettingsServiceTests()
    {
        _home = Path.Combine(Path.GetTempPath(), "SettingsTests_" + Guid.NewGuid().ToString("N"));
        foreach (var folder in new[] { ".config", "Pictures", "Videos" })
        {
            Directory.CreateDirectory(Path.Combine(_home, folder));
        }
        foreach (var name in ProfileVariables)
        {
            _savedVariables[name] = Environment.GetEnvironmentVariable(name);
        }
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public void Dispose()
    {
        foreach (var pair in _savedVariables)
        {
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }
        Directory.Delete(_home, true);
    }

    private static string SettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeeShot", "settings.json");

    private static AppSettings ReadSettingsFile() =>
        JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile))!;

    private static void WriteSettingsFile(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, json);
    }

    [Fact]
    public void Constructor_WithNoSettingsFile_WritesTheDefaults()
    {
        Assert.StartsWith(_home, SettingsFile);

        var service = new SettingsService();

        Assert.True(File.Exists(SettingsFile));
        var written = ReadSettingsFile();
        Assert.Equal("Region", written.DefaultCaptureMode);
        Assert.Equal(0x50, written.RegionCaptureHotkey.Key);
        Assert.Equal(0x0006, written.RegionCaptureHotkey.Modifier);
        Assert.Equal(service.CurrentSettings.AutoSaveDirectory, written.AutoSaveDirectory);
    }

    [Fact]
    public void LoadSettings_RepairsLegacyFoldersAndUnsetHotkeys_AndWritesThemBack()
    {
        WriteSettingsFile("""
            {
              "AutoSaveDirectory": "C:\\Users\\me\\Pictures\\ElteVo",
              "VideoSaveDirectory": "C:\\Users\\me\\Videos\\SakShot",
              "RegionCaptureHotkey": { "Key": 44, "Modifier": 0 },
              "VideoRecordHotkey": { "Key": 0, "Modifier": 6 },
              "JpgQuality": 55
            }
            """);

        var settings = new SettingsService().CurrentSettings;

        string pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "WeeShot");
        string videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "WeeShot");
        foreach (var repaired in new[] { settings, ReadSettingsFile() })
        {
            Assert.Equal(pictures, repaired.AutoSaveDirectory);
            Assert.Equal(videos, repaired.VideoSaveDirectory);
            Assert.Equal("Ctrl+Shift+P", repaired.RegionCaptureHotkey.ToString());
            Assert.Equal("Ctrl+Shift+R", repaired.VideoRecordHotkey.ToString());
            Assert.Equal(55, repaired.JpgQuality);
        }
        Assert.True(Directory.Exists(pictures));
    }

    [Fact]
    public void LoadSettings_WithCorruptFile_FallsBackToDefaults_AndKeepsTheFile()
    {
        const string corrupt = "{ \"JpgQuality\": 55, ";
        WriteSettingsFile(corrupt);

        var settings = new SettingsService().CurrentSettings;

        Assert.Equal(90, settings.JpgQuality);
        Assert.Equal(corrupt, File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void SaveSettings_IsReadByTheNextInstance()
    {
        var first = new SettingsService();
        string customFolder = Path.Combine(_home, "Shots");
        first.CurrentSettings.AutoSaveDirectory = customFolder;
        first.CurrentSettings.Theme = "Dark";
        first.CurrentSettings.RegionCaptureHotkey = new HotkeyConfig { Key = 0x2C, Modifier = 0x0002 };
        first.SaveSettings();

        var next = new SettingsService().CurrentSettings;

        Assert.Equal(customFolder, next.AutoSaveDirectory);
        Assert.Equal("Dark", next.Theme);
        Assert.Equal("Ctrl+Print Screen", next.RegionCaptureHotkey.ToString());
        Assert.True(Directory.Exists(customFolder));
    }
}
