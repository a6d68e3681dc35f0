/*
 * Records the screen to an MP4 file through ScreenRecorderLib and exposes it as a small state
 * machine: Stopped, then Recording, switching between Recording and Paused, then back to Stopped.
 * Each of the three start methods builds its options with ConfigureOptions, adds a source region,
 * window or virtual-screen rect, and passes them to StartInternal, which creates the recorder,
 * hooks its completion and failure events and starts a one-second UI timer. Stop and Cancel only
 * ask the recorder to stop. The recorder's completion or failure handler then releases it, sets
 * the final state and raises RecordingFinished or RecordingFailed. The _isCancelled flag carries
 * the user's choice from CancelRecording to the completion handler, which deletes the file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ScreenRecorderLib;
using ElteVo.Core.Models;
using ElteVo.Core.Services;

namespace ElteVo.Recording
{
    public class VideoRecordingService : IVideoRecordingService
    {
        /// <summary>
        /// Holds the active recorder and is cleared only when that same recorder reports completion
        /// or failure; a cancelled recorder that completes late leaves it unchanged.
        /// </summary>
        private Recorder? _recorder;
        private DispatcherTimer? _timer;
        /// <summary>
        /// Start time used by Timer_Tick. ResumeRecording moves it back by the elapsed time, so
        /// paused time is not counted.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Elapsed time as of the last timer tick; ResumeRecording relies on it while paused
        /// because ticks stop.
        /// </summary>
        private TimeSpan _elapsedTime;
        private bool _isCancelled;

        /// <summary>
        /// Stays Recording or Paused after StopRecording until the completion event sets Stopped,
        /// so no new start is accepted in that gap.
        /// </summary>
        public RecordingState State { get; private set; } = RecordingState.Stopped;

        public event Action<TimeSpan>? DurationChanged;
        public event Action<string>? RecordingFinished;
        public event Action<string>? RecordingFailed;

        public void StartRecording(Int32Rect region, AppSettings settings)
        {
            if (State != RecordingState.Stopped) return;

            var options = ConfigureOptions(settings);
            options.OutputOptions = new OutputOptions
            {
                SourceRect = new ScreenRect(region.X, region.Y, region.Width, region.Height)
            };

            StartInternal(options, settings);
        }

        public void StartRecordingWindow(IntPtr hWnd, AppSettings settings)
        {
            if (State != RecordingState.Stopped) return;

            var options = ConfigureOptions(settings);
            var windows = Recorder.GetWindows();
            // If no window matches the handle, SourceOptions is left unset and the recorder uses
            // its default source.
            var targetWindow = windows.FirstOrDefault(w => w.Handle == hWnd);

            if (targetWindow != null)
            {
                options.SourceOptions = new SourceOptions
                {
                    RecordingSources = new List<RecordingSourceBase> { targetWindow }
                };
            }
            
            StartInternal(options, settings);
        }

        public void StartRecordingFullscreen(AppSettings settings)
        {
            if (State != RecordingState.Stopped) return;

            var options = ConfigureOptions(settings);
            // If AllScreens is configured, we need an explicit rect covering the entire desktop virtual screen.
            // Otherwise ScreenRecorderLib uses its default source.
            if (settings.DefaultVideoArea == "AllScreens")
            {
                var virtualScreen = System.Windows.Forms.SystemInformation.VirtualScreen;
                options.OutputOptions = new OutputOptions
                {
                    SourceRect = new ScreenRect(virtualScreen.Left, virtualScreen.Top, virtualScreen.Width, virtualScreen.Height)
                };
            }

            StartInternal(options, settings);
        }

        private void StartInternal(RecorderOptions options, AppSettings settings)
        {
            try
            {
                if (!Directory.Exists(settings.VideoSaveDirectory))
                {
                    Directory.CreateDirectory(settings.VideoSaveDirectory);
                }

                // The name has one-second resolution, for example
                // WeeShot_Record_2024-01-05_14-30-09.mp4.
                var filename = $"WeeShot_Record_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.mp4";
                var fullPath = Path.Combine(settings.VideoSaveDirectory, filename);

                _recorder = Recorder.CreateRecorder(options);
                _recorder.OnRecordingComplete += Recorder_OnRecordingComplete;
                _recorder.OnRecordingFailed += Recorder_OnRecordingFailed;

                // State and the timer are set only after Record returns, so an exception here
                // leaves the service Stopped and is reported through RecordingFailed.
                _recorder.Record(fullPath);

                State = RecordingState.Recording;
                _startTime = DateTime.Now;
                _elapsedTime = TimeSpan.Zero;

                // DispatcherTimer ticks on the dispatcher of the thread that created it, so
                // DurationChanged is raised there.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += Timer_Tick;
                _timer.Start();
            }
            catch (Exception ex)
            {
                State = RecordingState.Stopped;
                RecordingFailed?.Invoke(ex.Message);
            }
        }

        public void PauseRecording()
        {
            if (State != RecordingState.Recording || _recorder == null) return;
            try
            {
                _recorder.Pause();
                _timer?.Stop();
                State = RecordingState.Paused;
            }
            catch (Exception ex)
            {
                RecordingFailed?.Invoke("Duraklatma hatası: " + ex.Message);
            }
        }

        public void ResumeRecording()
        {
            if (State != RecordingState.Paused || _recorder == null) return;
            try
            {
                _recorder.Resume();
                // For example, if 30 seconds had elapsed at the last tick and recording resumes at
                // 12:00:00, the start becomes 11:59:30, and the tick at 12:00:01 reports 31
                // seconds.
                _startTime = DateTime.Now - _elapsedTime;
                _timer?.Start();
                State = RecordingState.Recording;
            }
            catch (Exception ex)
            {
                RecordingFailed?.Invoke("Devam ettirme hatası: " + ex.Message);
            }
        }

        public void StopRecording()
        {
            if (_recorder == null || State == RecordingState.Stopped) return;
            try
            {
                // Clears any flag left over from an earlier cancel, so the completion handler
                // raises RecordingFinished rather than deleting the file.
                _isCancelled = false;
                _timer?.Stop();
                // The timer is dropped rather than kept, because the next start creates a fresh
                // one.
                _timer = null;
                _recorder.Stop();
                // Wait for the RecordingComplete event to finish
            }
            catch (Exception ex)
            {
                State = RecordingState.Stopped;
                RecordingFailed?.Invoke("Durdurma hatası: " + ex.Message);
            }
        }

        public void CancelRecording()
        {
            if (_recorder == null || State == RecordingState.Stopped) return;
            try
            {
                // Set before Stop, so the completion handler sees it and deletes the output file
                // without raising RecordingFinished.
                _isCancelled = true;
                _timer?.Stop();
                _timer = null;
                _recorder.Stop();
                // Unlike StopRecording, this sets Stopped at once, so a new start may begin before
                // the cancelled recorder's completion event arrives; that late event then only
                // releases the cancelled recorder.
                State = RecordingState.Stopped;
            }
            catch (Exception ex)
            {
                State = RecordingState.Stopped;
                RecordingFailed?.Invoke("İptal hatası: " + ex.Message);
            }
        }

        private RecorderOptions ConfigureOptions(AppSettings settings)
        {
            // Matching ignores case. Any other value, including "high", falls through to the
            // default arm, giving 8,000,000 bits per second.
            int bitrate = settings.VideoQuality.ToLower() switch
            {
                "low" => 1500000,
                "medium" => 4000000,
                _ => 8000000, // High
            };

            var options = new RecorderOptions
            {
                VideoEncoderOptions = new VideoEncoderOptions
                {
                    Framerate = settings.VideoFps,
                    Bitrate = bitrate,
                    IsHardwareEncodingEnabled = true
                },
                AudioOptions = new AudioOptions
                {
                    IsAudioEnabled = settings.RecordSystemAudio || settings.RecordMicrophoneAudio,
                    IsOutputDeviceEnabled = settings.RecordSystemAudio,
                    IsInputDeviceEnabled = settings.RecordMicrophoneAudio
                },
                MouseOptions = new MouseOptions
                {
                    IsMousePointerEnabled = settings.ShowCursorInVideo,
                    IsMouseClicksDetected = settings.HighlightMouseClicks,
                    MouseLeftClickDetectionColor = "#FF0000",
                    MouseRightClickDetectionColor = "#FF0000"
                }
            };

            return options;
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // While paused the timer is stopped as well, so this check matters only for a tick
            // queued before the state changed.
            if (State == RecordingState.Recording)
            {
                _elapsedTime = DateTime.Now - _startTime;
                DurationChanged?.Invoke(_elapsedTime);
            }
        }
        
        private void Recorder_OnRecordingComplete(object? sender, RecordingCompleteEventArgs e)
        {
            string? path = e.FilePath;
            // A cancelled recorder may complete after a new recording has started; only the
            // sender is then released, and the new recorder and the state are left alone.
            var recToDispose = sender as Recorder ?? _recorder;
            // A recorder is current only if it is still the one in _recorder; one replaced after a
            // cancel compares false.
            bool isCurrent = recToDispose == _recorder;
            
            if (recToDispose != null)
            {
                recToDispose.OnRecordingComplete -= Recorder_OnRecordingComplete;
                recToDispose.OnRecordingFailed -= Recorder_OnRecordingFailed;
                if (isCurrent) _recorder = null;

                // Dispose runs on a thread-pool task so the caller is not blocked, and any
                // exception it throws is swallowed.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { recToDispose.Dispose(); } catch { }
                });
            }
            if (!isCurrent)
            {
                // A non-current recorder can only come from a recording the user discarded, so its
                // file is removed and nothing is reported.
                try { File.Delete(path!); } catch { }
                return;
            }
            State = RecordingState.Stopped;

            // The timer was already stopped by StopRecording or CancelRecording, so this handler
            // only sets the state and decides whether to report the file.
            if (_isCancelled && File.Exists(path))
            {
                try { File.Delete(path); } catch { }
                return;
            }

            RecordingFinished?.Invoke(path!);
        }

        private void Recorder_OnRecordingFailed(object? sender, RecordingFailedEventArgs e)
        {
            // Releases the recorder the same way as the completion handler: unhook both events,
            // clear _recorder only if it is current, and dispose on a background task.
            var recToDispose = sender as Recorder ?? _recorder;
            bool isCurrent = recToDispose == _recorder;
            if (recToDispose != null)
            {
                recToDispose.OnRecordingComplete -= Recorder_OnRecordingComplete;
                recToDispose.OnRecordingFailed -= Recorder_OnRecordingFailed;
                if (isCurrent) _recorder = null;

                // Offload blocking dispose to a background thread to prevent UI freezing
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { recToDispose.Dispose(); } catch { }
                });
            }
            // A cancelled recorder that fails late does not end the recording that replaced it.
            if (!isCurrent) return;
            // The timer has to be stopped here because a failure can arrive during recording,
            // without Stop or Cancel having been called.
            _timer?.Stop();
            _timer = null;
            State = RecordingState.Stopped;

            RecordingFailed?.Invoke(e.Error);
        }
    }
}
