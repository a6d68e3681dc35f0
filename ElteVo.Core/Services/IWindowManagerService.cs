/*
 * Contract for managing windows that show capture sessions. It opens, focuses and tiles them,
 * toggles always-on-top, closes all or only saved ones, and reports how many are open.
 */
using ElteVo.Core.Models;

namespace ElteVo.Core.Services
{
    public interface IWindowManagerService
    {
        int OpenWindowCount { get; }
        void OpenScreenshotWindow(CaptureSession session);
        void CloseAllScreenshotWindows();
        void CloseSavedScreenshotWindows();
        void TileScreenshotWindows();
        void SetAlwaysOnTop(bool alwaysOnTop);
        void FocusWindow(CaptureSession session);
    }
}
