using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ElteVo.Core.Models;
using ElteVo.Core.Services;

namespace ElteVo.App.Services
{
    /// <summary>
    /// Registers the four capture hotkeys on one window and turns their WM_HOTKEY messages into
    /// action names.
    /// </summary>
    public class HotkeyService : IHotkeyService
    {
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// MOD_NOREPEAT is added to every registration, so holding the keys down fires once instead
        /// of repeating.
        /// </summary>
        private const int MOD_NOREPEAT = 0x4000;

        /// <summary>
        /// These ids go to RegisterHotKey and come back as wParam in WM_HOTKEY. Both name tables
        /// below are keyed by them.
        /// </summary>
        private const int RegionCaptureId = 9001;
        private const int WindowCaptureId = 9002;
        private const int ScreenCaptureId = 9003;
        private const int VideoRecordId = 9004;

        private static readonly Dictionary<int, string> ActionNames = new()
        {
            { RegionCaptureId, "RegionCapture" },
            { WindowCaptureId, "WindowCapture" },
            { ScreenCaptureId, "ScreenCapture" },
            { VideoRecordId, "VideoRecord" }
        };

        private static readonly Dictionary<int, string> DisplayNames = new()
        {
            { RegionCaptureId, "Bölge yakalama" },
            { WindowCaptureId, "Pencere yakalama" },
            { ScreenCaptureId, "Tam ekran yakalama" },
            { VideoRecordId, "Video kaydı" }
        };

        /// <summary>
        /// Maps each registered id to the window it was registered on, since UnregisterHotKey
        /// needs both.
        /// </summary>
        private readonly Dictionary<int, IntPtr> _registered = new();
        private HwndSource? _hookedSource;

        public event Action<string>? HotkeyTriggered;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public void RegisterHotkeys(IntPtr hWnd, AppSettings settings)
        {
            // Everything from a previous call is released first, so changed settings do not leave
            // old key combinations active.
            UnregisterHotkeys();

            var hotkeys = new List<(int Id, HotkeyConfig Config)>
            {
                (RegionCaptureId, settings.RegionCaptureHotkey),
                (WindowCaptureId, settings.WindowCaptureHotkey),
                (ScreenCaptureId, settings.ScreenCaptureHotkey),
                (VideoRecordId, settings.VideoRecordHotkey)
            };

            // Failures are collected and shown in one warning. A key that fails does not stop the
            // others from being registered.
            var errors = new List<string>();
            foreach (var (id, config) in hotkeys)
            {
                if (!RegisterSingleHotkey(hWnd, id, config, out string errorMessage))
                {
                    errors.Add(errorMessage);
                }
            }

            if (errors.Count > 0)
            {
                MessageBox.Show("Bazı kısayol tuşları kaydedilemedi:\n\n" + string.Join("\n", errors), "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public void UnregisterHotkeys()
        {
            foreach (var pair in _registered)
            {
                UnregisterHotKey(pair.Value, pair.Key);
            }
            _registered.Clear();
        }

        public bool RegisterSingleHotkey(IntPtr hWnd, int id, HotkeyConfig config, out string errorMessage)
        {
            // The hook is set up before registering, so the window is already watched by the time
            // the hotkey can fire.
            EnsureHook(hWnd);

            // Windows keeps an old registration with the same window and id alongside a new one,
            // so the old one is dropped first.
            if (_registered.TryGetValue(id, out IntPtr previousHwnd))
            {
                UnregisterHotKey(previousHwnd, id);
                _registered.Remove(id);
            }

            if (!RegisterHotKey(hWnd, id, (uint)(config.Modifier | MOD_NOREPEAT), (uint)config.Key))
            {
                string name = DisplayNames.TryGetValue(id, out string? displayName) ? displayName : $"Kısayol {id}";
                errorMessage = $"{name} ({config}) kaydedilemedi: bu tuşlar başka bir program tarafından kullanılıyor olabilir.";
                return false;
            }

            // Only successful registrations are recorded, so UnregisterHotkeys never releases an
            // id that failed.
            _registered[id] = hWnd;
            errorMessage = string.Empty;
            return true;
        }

        private void EnsureHook(IntPtr hWnd)
        {
            // A live source for the same window is already hooked, so WndProc is not attached a
            // second time.
            if (_hookedSource != null && !_hookedSource.IsDisposed && _hookedSource.Handle == hWnd)
            {
                return;
            }

            var source = HwndSource.FromHwnd(hWnd);
            // A handle with no WPF HwndSource gets no hook. Registration still goes ahead, but its
            // WM_HOTKEY is not seen here.
            if (source == null)
            {
                return;
            }

            // The previous window's hook is removed, so only one source forwards hotkeys to this
            // service.
            if (_hookedSource != null && !_hookedSource.IsDisposed)
            {
                _hookedSource.RemoveHook(WndProc);
            }
            source.AddHook(WndProc);
            _hookedSource = source;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                // wParam carries the id that was given to RegisterHotKey.
                int id = wParam.ToInt32();
                // Ids not registered through this service, or with no action name, are left
                // unhandled for other hooks.
                if (_registered.ContainsKey(id) && ActionNames.TryGetValue(id, out string? action))
                {
                    handled = true;
                    HotkeyTriggered?.Invoke(action);
                }
            }
            return IntPtr.Zero;
        }
    }
}
