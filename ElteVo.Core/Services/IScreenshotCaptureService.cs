/*
 * Contract for capturing screen pixels as bitmaps by full screen, active window, rectangle or
 * monitor index, each optionally with the cursor.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace ElteVo.Core.Services
{
    public interface IScreenshotCaptureService
    {
        BitmapSource CaptureFullscreen(bool includeCursor = false);
        BitmapSource CaptureActiveWindow(bool includeBorder = true, bool includeCursor = false);
        BitmapSource CaptureRegion(Int32Rect region, bool includeCursor = false);
        BitmapSource CaptureMonitor(int monitorIndex, bool includeCursor = false);
    }
}
