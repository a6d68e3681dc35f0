/*
 * Contract to copy an image or text, and to read back an image that may be null.
 */
using System.Windows.Media.Imaging;

namespace ElteVo.Core.Services
{
    public interface IClipboardService
    {
        void CopyImage(BitmapSource bitmap);
        void CopyText(string text);
        BitmapSource? GetImage();
    }
}
