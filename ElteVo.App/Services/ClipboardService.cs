using System.Windows;
using System.Windows.Media.Imaging;
using ElteVo.Core.Services;

namespace ElteVo.App.Services
{
    public class ClipboardService : IClipboardService
    {
        public void CopyImage(BitmapSource bitmap)
        {
            Clipboard.SetImage(bitmap);
        }

        public void CopyText(string text)
        {
            Clipboard.SetText(text);
        }

        public BitmapSource? GetImage()
        {
            // GetImage is reached only when an image is present; otherwise callers get null.
            if (!Clipboard.ContainsImage())
            {
                return null;
            }

            return Clipboard.GetImage();
        }
    }
}
