/*
 * Keeps each capture in its own folder under LocalApplicationData\WeeShot\Sessions, named by the
 * session GUID and holding image.png and session.json. CreateNewSession makes the folder and
 * tracks the session in an in-memory list. SaveSessionImage writes the image and then the
 * metadata. ScanUnsavedSessions reads the folders back from disk to return sessions not marked
 * saved. DeleteSession, CleanOldSessions and ClearAllSessions remove folders, and every method
 * swallows its exceptions.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using ElteVo.Core.Models;
using ElteVo.Core.Services;

namespace ElteVo.Storage;

public class SessionService : ISessionService
{
    /// <summary>
    /// Holds only sessions created or deleted through this instance; scanned sessions are not added
    /// here.
    /// </summary>
    private readonly List<CaptureSession> _activeSessions = new();
    private readonly string _sessionRootPath;

    public SessionService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _sessionRootPath = Path.Combine(localAppData, "WeeShot", "Sessions");
        if (!Directory.Exists(_sessionRootPath))
        {
            Directory.CreateDirectory(_sessionRootPath);
        }
    }

    public string SessionRootPath => _sessionRootPath;

    /// <summary>
    /// Returns the live list itself, so callers that change it change this service's list.
    /// </summary>
    public List<CaptureSession> ActiveSessions => _activeSessions;

    public CaptureSession CreateNewSession(int width, int height)
    {
        Guid id = Guid.NewGuid();
        // A fresh GUID per call keeps folders from colliding.
        string tempFolder = Path.Combine(_sessionRootPath, id.ToString());
        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
        }

        var session = new CaptureSession
        {
            Id = id,
            TempFolder = tempFolder,
            Width = width,
            Height = height,
            CreatedAt = DateTime.Now,
            IsSaved = false,
            IsModified = false
        };

        // The session is tracked before any file is written into its folder.
        _activeSessions.Add(session);
        return session;
    }

    public void SaveSessionMetadata(CaptureSession session)
    {
        try
        {
            // If the folder vanished or was never set, it is rebuilt from the Id, so the session's
            // folder path stays tied to its GUID.
            if (string.IsNullOrEmpty(session.TempFolder) || !Directory.Exists(session.TempFolder))
            {
                session.TempFolder = Path.Combine(_sessionRootPath, session.Id.ToString());
                Directory.CreateDirectory(session.TempFolder);
            }

            string metaFile = Path.Combine(session.TempFolder, "session.json");
            var options = new JsonSerializerOptions { WriteIndented = true };
            // The whole session object is serialised, including its folder and image paths.
            string json = JsonSerializer.Serialize(session, options);
            File.WriteAllText(metaFile, json);
        }
        catch (Exception)
        {
        }
    }

    public void SaveSessionImage(CaptureSession session, BitmapSource bitmap)
    {
        try
        {
            if (string.IsNullOrEmpty(session.TempFolder) || !Directory.Exists(session.TempFolder))
            {
                session.TempFolder = Path.Combine(_sessionRootPath, session.Id.ToString());
                Directory.CreateDirectory(session.TempFolder);
            }

            // Always PNG with a fixed name, so each call replaces the previous image.
            string imageFile = Path.Combine(session.TempFolder, "image.png");
            using (var stream = new FileStream(imageFile, FileMode.Create))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(stream);
            }

            // The path is set before the metadata is written so the JSON carries it; if encoding
            // throws, neither happens.
            session.SourceImagePath = imageFile;
            SaveSessionMetadata(session);
        }
        catch (Exception)
        {
        }
    }

    public List<CaptureSession> ScanUnsavedSessions()
    {
        var unsavedSessions = new List<CaptureSession>();
        try
        {
            if (!Directory.Exists(_sessionRootPath))
            {
                return unsavedSessions;
            }

            var dirs = Directory.GetDirectories(_sessionRootPath);
            foreach (var dir in dirs)
            {
                string metaFile = Path.Combine(dir, "session.json");
                string imageFile = Path.Combine(dir, "image.png");

                // A folder needs both files to count, so one holding only an image is ignored.
                if (File.Exists(metaFile) && File.Exists(imageFile))
                {
                    try
                    {
                        string json = File.ReadAllText(metaFile);
                        var session = JsonSerializer.Deserialize<CaptureSession>(json);
                        if (session != null)
                        {
                            // Paths are taken from where the folder actually is, replacing
                            // whatever the JSON recorded.
                            session.TempFolder = dir;
                            session.SourceImagePath = imageFile;

                            // Sessions marked saved are read but not returned.
                            if (!session.IsSaved)
                            {
                                unsavedSessions.Add(session);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore corrupted sessions
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return unsavedSessions;
    }

    public void DeleteSession(CaptureSession session)
    {
        try
        {
            // Removal from the list comes first, so it holds even if the folder cannot be deleted.
            _activeSessions.Remove(session);
            if (!string.IsNullOrEmpty(session.TempFolder) && Directory.Exists(session.TempFolder))
            {
                Directory.Delete(session.TempFolder, true);
            }
        }
        catch (Exception)
        {
        }
    }

    public void CleanOldSessions(int retentionDays)
    {
        try
        {
            if (!Directory.Exists(_sessionRootPath))
            {
                return;
            }

            var dirs = Directory.GetDirectories(_sessionRootPath);
            // With 7 days, folders created more than 7 days before now are deleted; with 0, every
            // folder created before this moment qualifies.
            DateTime threshold = DateTime.Now.AddDays(-retentionDays);

            foreach (var dir in dirs)
            {
                // Age comes from the folder's file-system creation time, not CreatedAt, and saved,
                // unsaved and active sessions are all treated alike.
                DateTime creationTime = Directory.GetCreationTime(dir);
                if (creationTime < threshold)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception)
                    {
                        // Directory in use or locked
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void ClearAllSessions()
    {
        try
        {
            _activeSessions.Clear();
            if (Directory.Exists(_sessionRootPath))
            {
                var dirs = Directory.GetDirectories(_sessionRootPath);
                foreach (var dir in dirs)
                {
                    // With no per-folder catch here, the first folder that cannot be deleted ends
                    // the loop and leaves the rest.
                    Directory.Delete(dir, true);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
