/*
 * Contract for capture sessions kept under a root folder. It creates a session from an image size,
 * writes its metadata and image, and lists unsaved sessions. It deletes one session, those older
 * than a retention day count, or all of them.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using ElteVo.Core.Models;

namespace ElteVo.Core.Services
{
    public interface ISessionService
    {
        string SessionRootPath { get; }
        List<CaptureSession> ActiveSessions { get; }

        CaptureSession CreateNewSession(int width, int height);
        void SaveSessionMetadata(CaptureSession session);
        void SaveSessionImage(CaptureSession session, BitmapSource bitmap);
        List<CaptureSession> ScanUnsavedSessions();
        void DeleteSession(CaptureSession session);
        void CleanOldSessions(int retentionDays);
        void ClearAllSessions();
    }
}
