/*
 * Writes captured images to disk and picks file names and formats for them.
 * GenerateDefaultFileName builds a time-stamped name, and ShowSaveFileDialog lets the user choose
 * a path and returns the format matching its extension. SaveImage then creates the target folder
 * and encodes the bitmap in that format. The class holds no state, so the calls can run in any
 * order.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ElteVo.Core.Services;

namespace ElteVo.Storage;

public class FileStorageService : IFileStorageService
{
    public string GenerateDefaultFileName(string extension, bool isVideo = false)
    {
        // Video names get the longer prefix; the extension is passed in separately for either
        // kind.
        string prefix = isVideo ? "WeeShot_Record" : "WeeShot";
        // Local time at one-second resolution, with hyphens instead of colons; two calls within
        // the same second return the same name.
        string date = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Both "png" and ".png" end up as ".png".
        string ext = extension.StartsWith(".") ? extension : "." + extension;
        return $"{prefix}_{date}{ext}";
    }

    public bool SaveImage(BitmapSource bitmap, string filePath, string format, int jpgQuality)
    {
        try
        {
            string? directory = Path.GetDirectoryName(filePath);
            // A bare file name gives an empty directory, so nothing is created and the file lands
            // relative to the current directory.
            if (!string.IsNullOrEmpty(directory))
            {
                EnsureDirectoryExists(directory);
            }

            // The format is matched case-insensitively and anything unrecognised is encoded as
            // PNG; quality is clamped, so 0 becomes 1 and 150 becomes 100.
            BitmapEncoder encoder = format.ToUpper() switch
            {
                "JPG" or "JPEG" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpgQuality, 1, 100) },
                "BMP" => new BmpBitmapEncoder(),
                _ => new PngBitmapEncoder()
            };

            // FileMode.Create overwrites an existing file at this path.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(stream);
            }

            return true;
        }
        catch (Exception)
        {
            // Every failure, including a bad path or a failed encode, is reported only as false.
            return false;
        }
    }

    public string? ShowSaveFileDialog(string defaultName, string defaultExt, out string selectedFormat)
    {
        // An out parameter must be assigned on every path, so a cancelled dialog also reports
        // "PNG".
        selectedFormat = "PNG";
        var dlg = new SaveFileDialog
        {
            FileName = defaultName,
            DefaultExt = defaultExt,
            Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg;*.jpeg)|*.jpg;*.jpeg|BMP Image (*.bmp)|*.bmp",
            Title = "Ekran Görüntüsünü Kaydet"
        };

        if (dlg.ShowDialog() == true)
        {
            // The format comes from the extension in the chosen name, not from the filter the user
            // picked; "shot.JPEG" gives ".jpeg" and so "JPG".
            string ext = Path.GetExtension(dlg.FileName).ToLower();
            selectedFormat = ext switch
            {
                ".jpg" or ".jpeg" => "JPG",
                ".bmp" => "BMP",
                _ => "PNG"
            };
            return dlg.FileName;
        }
        return null;
    }

    public void EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }
}
