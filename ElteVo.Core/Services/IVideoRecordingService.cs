/*
 * Contract for screen video recording that can start on a region, a window handle or the full
 * screen, then pause, resume, stop or cancel. It exposes the current state and reports elapsed
 * time, completion and failure through events carrying a time span or a string.
 */
using System;
using System.Windows;
using ElteVo.Core.Models;

namespace ElteVo.Core.Services
{
    /// <summary>
    /// Pause and resume move between Recording and Paused; Stopped means no recording.
    /// </summary>
    public enum RecordingState
    {
        Stopped,
        Recording,
        Paused
    }

    public interface IVideoRecordingService
    {
        RecordingState State { get; }
        event Action<TimeSpan> DurationChanged;
        event Action<string> RecordingFinished;
        event Action<string> RecordingFailed;

        void StartRecording(Int32Rect region, AppSettings settings);
        void StartRecordingWindow(IntPtr hWnd, AppSettings settings);
        void StartRecordingFullscreen(AppSettings settings);
        void PauseRecording();
        void ResumeRecording();
        void StopRecording();
        void CancelRecording();
    }
}
