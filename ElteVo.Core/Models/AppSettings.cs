/*
 * Holds the user's preferences as one mutable object with defaults for general behaviour,
 * screenshots, video, hotkeys and temporary sessions. It also defines a hotkey type that pairs a
 * virtual-key code with a modifier bit mask and renders it as readable text. Many choices are
 * plain strings, so values are not limited to the ones noted beside them.
 */
using System;

namespace ElteVo.Core.Models
{
    public class AppSettings
    {
        // General
        public string Language { get; set; } = "tr"; // "tr" or "en"
        public bool RunAtWindowsStartup { get; set; } = false;
        public bool StartInSystemTray { get; set; } = false;
        public string Theme { get; set; } = "Light"; // "Light" or "Dark"
        public bool EnableNotifications { get; set; } = true;
        public bool CheckForUpdates { get; set; } = true;

        // Screenshot
        public string DefaultCaptureMode { get; set; } = "Region"; // "Fullscreen", "ActiveWindow", "Region"
        public bool OpenEditorAfterCapture { get; set; } = true;
        public bool AutoCopyClipboard { get; set; } = true;
        public bool AutoSave { get; set; } = false;
        /// <summary>
        /// The subfolder is appended with a literal backslash, and the path is computed when each
        /// instance is created.
        /// </summary>
        public string AutoSaveDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\WeeShot";
        public string DefaultImageFormat { get; set; } = "PNG"; // "PNG", "JPG"
        public int JpgQuality { get; set; } = 90;
        public bool IncludeCursorInScreenshot { get; set; } = false;
        public bool PlayCaptureSound { get; set; } = true;
        public bool NewWindowAlwaysOnTop { get; set; } = false;

        // Video
        public string DefaultVideoArea { get; set; } = "Region"; // "Fullscreen", "ActiveWindow", "Region"
        public int VideoFps { get; set; } = 30;
        public string VideoQuality { get; set; } = "High"; // "Low", "Medium", "High", "Lossless"
        public bool ShowCursorInVideo { get; set; } = true;
        public bool HighlightMouseClicks { get; set; } = true;
        public bool RecordSystemAudio { get; set; } = false;
        public bool RecordMicrophoneAudio { get; set; } = false;
        public string VideoSaveDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) + "\\WeeShot";
        public int CountdownSeconds { get; set; } = 3;

        // Shortcuts
        public HotkeyConfig RegionCaptureHotkey { get; set; } = new HotkeyConfig { Key = 0x50, Modifier = 0x0002 | 0x0004 }; // P (Ctrl+Shift+P)
        public HotkeyConfig WindowCaptureHotkey { get; set; } = new HotkeyConfig { Key = 0x2C, Modifier = 0x0001 }; // Alt+PrintScreen
        public HotkeyConfig ScreenCaptureHotkey { get; set; } = new HotkeyConfig { Key = 0x2C, Modifier = 0x0002 }; // Ctrl+PrintScreen
        public HotkeyConfig VideoRecordHotkey { get; set; } = new HotkeyConfig { Key = 0x52, Modifier = 0x0002 | 0x0004 }; // R (Ctrl+Shift+R)

        // Temp session management
        public int TempSessionRetentionDays { get; set; } = 7;
        public bool DeleteTempOnExit { get; set; } = false;
        public bool KeepWindowAfterSave { get; set; } = false;
        public bool EscClosesWindow { get; set; } = true;
    }

    /// <summary>
    /// Pairs a key code with combinable modifier flags; only ToString interprets them here.
    /// </summary>
    public class HotkeyConfig
    {
        public int Key { get; set; }
        public int Modifier { get; set; }

        /// <summary>
        /// Modifier names always come out in the order Ctrl, Shift, Alt, Win, whatever the bit
        /// order, followed by the key name. For example, Modifier 0x0006 with Key 0x52 yields
        /// "Ctrl+Shift+R", and Modifier 0 yields only the key name.
        /// </summary>
        public override string ToString()
        {
            string display = "";
            if ((Modifier & 0x0002) != 0) display += "Ctrl+";
            if ((Modifier & 0x0004) != 0) display += "Shift+";
            if ((Modifier & 0x0001) != 0) display += "Alt+";
            if ((Modifier & 0x0008) != 0) display += "Win+";

            display += ConvertVkToString(Key);
            return display;
        }

        /// <summary>
        /// Four keys have fixed names. Codes 0x41–0x5A cast directly to the letters A–Z, and
        /// 0x70–0x87 map to F1–F24 by subtracting 0x6F. Anything else, such as 0x31, falls back to
        /// hex text like "Key(0x31)".
        /// </summary>
        private string ConvertVkToString(int vk)
        {
            switch (vk)
            {
                case 0x2C: return "Print Screen";
                case 0x0D: return "Enter";
                case 0x1B: return "Esc";
                case 0x20: return "Space";
                default:
                    if (vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
                    if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
                    return $"Key(0x{vk:X})";
            }
        }
    }
}
