using System;
using System.Windows;
using ElteVo.Core.Models;
using ElteVo.Core.Services;

namespace ElteVo.App.Services
{
    /// <summary>
    /// Stands in when ElteVo.Recording.dll cannot be loaded: every start fails through
    /// RecordingFailed, so the state never leaves Stopped.
    /// </summary>
    public class DummyVideoRecordingService : IVideoRecordingService
    {
        private const string UnavailableMessage = "Video kaydı bu kurulumda kullanılamıyor. Kayıt bileşeni (ElteVo.Recording.dll) yüklenemedi.";

        /// <summary>
        /// State is fixed, so callers never see this service recording or paused.
        /// </summary>
        public RecordingState State => RecordingState.Stopped;

        public event Action<TimeSpan>? DurationChanged;
        public event Action<string>? RecordingFinished;
        public event Action<string>? RecordingFailed;

        public void StartRecording(Int32Rect region, AppSettings settings)
        {
            // The failure is raised synchronously from inside the start call. With no subscriber
            // attached, the start does nothing visible.
            RecordingFailed?.Invoke(UnavailableMessage);
        }

        public void StartRecordingWindow(IntPtr hWnd, AppSettings settings)
        {
            RecordingFailed?.Invoke(UnavailableMessage);
        }

        public void StartRecordingFullscreen(AppSettings settings)
        {
            RecordingFailed?.Invoke(UnavailableMessage);
        }

        /// <summary>
        /// Pause, resume, stop and cancel do nothing, since no recording can start here.
        /// </summary>
        public void PauseRecording()
        {
        }

        public void ResumeRecording()
        {
        }

        public void StopRecording()
        {
        }

        public void CancelRecording()
        {
        }
    }
}
