/*
 * Contract for window-bound global hotkeys, reporting triggers through a string event and
 * single-registration failures through an error message.
 */
using System;
using ElteVo.Core.Models;

namespace ElteVo.Core.Services
{
    public interface IHotkeyService
    {
        event Action<string> HotkeyTriggered;
        void RegisterHotkeys(IntPtr hWnd, AppSettings settings);
        void UnregisterHotkeys();
        bool RegisterSingleHotkey(IntPtr hWnd, int id, HotkeyConfig config, out string errorMessage);
    }
}
