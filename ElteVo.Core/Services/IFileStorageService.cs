/*
 * Contract for building default file names, saving a bitmap in a chosen format and quality, a
 * nullable save dialog and creating directories.
 */
using System.Windows.Media.Imaging;

namespace ElteVo.Core.Services
{
    public interface IFileStorageService
    {
        string GenerateDefaultFileName(string extension, bool isVideo = false);
        bool SaveImage(BitmapSource bitmap, string filePath, string format, int jpgQuality);
        string? ShowSaveFileDialog(string defaultName, string defaultExt, out string selectedFormat);
        void EnsureDirectoryExists(string path);
    }
}
