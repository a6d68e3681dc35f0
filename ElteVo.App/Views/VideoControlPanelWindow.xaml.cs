/*
 * Drives one screen-region recording from a small floating panel. On load it outlines the region
 * with a border window and subscribes to the recorder taken from the coordinator. It then either
 * runs a one-second countdown or starts recording at once. Recorder events for duration, finish
 * and failure are marshalled onto the UI thread. A finish opens a preview window for the produced
 * file, and a failure shows the error; both remove the border and close the panel. The pause, stop
 * and cancel buttons act on the recorder directly, and cancel during the countdown just closes the
 * panel before any recording exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElteVo.App.Views;
using ElteVo.Core.Services;
using ElteVo.Core.Models;

namespace ElteVo.App.Views
{
    public partial class VideoControlPanelWindow : Window
    {
        /// <summary>
        /// The region arrives already converted to physical screen pixels by the selection overlay
        /// and is handed unchanged to both the border window and the recorder.
        /// </summary>
        private readonly AppCoordinator _coordinator;
        private readonly Int32Rect _region;
        private readonly IVideoRecordingService _recorder;

        /// <summary>
        /// Only meaningful while _isCountdownActive is true; StartCountdown overwrites the initial
        /// 3 with the configured number of seconds.
        /// </summary>
        private int _countdownRemaining = 3;
        /// <summary>
        /// Lets Cancel tell the countdown phase, where nothing is being recorded yet, apart from a
        /// running recording that needs confirmation.
        /// </summary>
        private bool _isCountdownActive = false;
        private System.Windows.Threading.DispatcherTimer? _countdownTimer;
        private VideoRecordingBorderWindow? _borderWindow;

        public VideoControlPanelWindow(AppCoordinator coordinator, Int32Rect region)
        {
            InitializeComponent();

            _coordinator = coordinator;
            _region = region;
            _recorder = coordinator.VideoRecordingService;

            // Panelin konumunu ayarla (Ortalanmış veya altta)
            this.Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2;
            // Centres the panel horizontally using its own Width and keeps its bottom edge 60
            // units above the bottom of the primary screen.
            this.Top = SystemParameters.PrimaryScreenHeight - this.Height - 60;

            // Ayarlardan mevcut durumları çek (Mikrofon, Sistem Sesi)
            var settings = _coordinator.SettingsService.CurrentSettings;
            BtnMic.IsChecked = settings.RecordMicrophoneAudio;
            BtnAudio.IsChecked = settings.RecordSystemAudio;
            
            // Ses seçenekleri panelden henüz değiştirilemiyor - pasif et
            BtnMic.IsEnabled = false;
            BtnAudio.IsEnabled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A failure to create or show the border is swallowed, so recording still goes ahead
            // without the outline.
            try
            {
                _borderWindow = new VideoRecordingBorderWindow(_region);
                _borderWindow.Show();
            }
            catch { }

            // Recorder Event'lerine abone ol
            _recorder.DurationChanged += OnDurationChanged;
            _recorder.RecordingFinished += OnRecordingFinished;
            _recorder.RecordingFailed += OnRecordingFailed;

            // A CountdownSeconds of zero or below skips the countdown and starts recording
            // immediately.
            var settings = _coordinator.SettingsService.CurrentSettings;
            int delay = settings.CountdownSeconds;

            if (delay > 0)
            {
                StartCountdown(delay);
            }
            else
            {
                StartRecordingSession();
            }
        }

        private void StartCountdown(int seconds)
        {
            _isCountdownActive = true;
            _countdownRemaining = seconds;
            TimerTextBlock.Text = $"Başlıyor: {_countdownRemaining}";
            
            // Geri Sayım esnasında duraklat ve durdur butonları pasif olsun (sadece iptal edilebilsin)
            BtnPause.IsEnabled = false;
            BtnStop.IsEnabled = false;

            // A DispatcherTimer ticks on the UI thread, so the tick handler can touch controls
            // directly; the first tick comes one second after Start.
            _countdownTimer = new System.Windows.Threading.DispatcherTimer();
            _countdownTimer.Interval = TimeSpan.FromSeconds(1);
            _countdownTimer.Tick += CountdownTimer_Tick;
            _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            // Example with 3 seconds: the text shows 3 at start, the first tick shows 2, the
            // second shows 1, and the third reaches 0 and starts recording about three seconds
            // after load.
            _countdownRemaining--;
            if (_countdownRemaining > 0)
            {
                TimerTextBlock.Text = $"Başlıyor: {_countdownRemaining}";
            }
            else
            {
                // The timer is stopped and dropped before recording starts, so it cannot tick
                // again and start a second session.
                _countdownTimer?.Stop();
                _countdownTimer = null;
                
                _isCountdownActive = false;
                BtnPause.IsEnabled = true;
                BtnStop.IsEnabled = true;

                StartRecordingSession();
            }
        }

        private void StartRecordingSession()
        {
            // UI timer'ı resetle
            TimerTextBlock.Text = "00:00:00";
            
            // If the recorder throws, the panel closes, and OnClosed then removes the border and
            // the event subscriptions.
            try
            {
                // Recording servisi üzerinden recording başlat
                _recorder.StartRecording(_region, _coordinator.SettingsService.CurrentSettings);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Kayıt başlatılamadı: {ex.Message}", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        private void OnDurationChanged(TimeSpan duration)
        {
            // Recorder thread'i olduğu için Dispatcher ile UI yansıt
            Dispatcher.Invoke(() => 
            {
                TimerTextBlock.Text = duration.ToString(@"hh\:mm\:ss");
            });
        }

        private void OnRecordingFinished(string filePath)
        {
            // Invoke runs the work on the UI thread and blocks the recorder's calling thread until
            // that work has finished.
            Dispatcher.Invoke(() => 
            {
                // Kayıt bitince öncelikle border penceresini kapat
                CloseBorderWindow();

                // Recorder event'lerinden çık
                UnsubscribeEvents();

                // Preview penceresini aç
                var previewWindow = new VideoPreviewWindow(_coordinator, filePath);
                previewWindow.Show();

                // Kontrol panelini kapat
                this.Close();
            });
        }

        private void OnRecordingFailed(string error)
        {
            Dispatcher.Invoke(() => 
            {
                CloseBorderWindow();
                UnsubscribeEvents();
                MessageBox.Show($"Kayıt hatası: {error}", "WeeShot Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            });
        }

        /// <summary>
        /// Can run more than once per panel: the field is nulled in finally even if Close throws,
        /// so later calls find nothing to close.
        /// </summary>
        private void CloseBorderWindow()
        {
            try
            {
                _borderWindow?.Close();
            }
            catch { }
            finally
            {
                _borderWindow = null;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            CloseBorderWindow();
            // Every way of closing, Cancel included, detaches the panel from the app-wide recorder.
            UnsubscribeEvents();
        }

        /// <summary>
        /// Runs from the finish and failure handlers and again from OnClosed, so it can execute
        /// twice for one panel.
        /// </summary>
        private void UnsubscribeEvents()
        {
            _recorder.DurationChanged -= OnDurationChanged;
            _recorder.RecordingFinished -= OnRecordingFinished;
            _recorder.RecordingFailed -= OnRecordingFailed;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles on the state the recorder reports; in any state other than
            // Recording or Paused a click does nothing.
            if (_recorder.State == RecordingState.Recording)
            {
                _recorder.PauseRecording();
                BtnPause.Content = "▶️";
                BtnPause.ToolTip = "Devam Et";
                _borderWindow?.SetPaused(true);
            }
            else if (_recorder.State == RecordingState.Paused)
            {
                _recorder.ResumeRecording();
                BtnPause.Content = "⏸️";
                BtnPause.ToolTip = "Duraklat";
                _borderWindow?.SetPaused(false);
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop only asks the recorder to finish; the panel closes later, when
            // RecordingFinished or RecordingFailed arrives.
            _recorder.StopRecording();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // During the countdown no recording has started yet, so the timer is stopped and the
            // panel closes without asking.
            if (_isCountdownActive)
            {
                _countdownTimer?.Stop();
                CloseBorderWindow();
                this.Close();
                return;
            }

            var result = MessageBox.Show("Bu kaydı iptal etmek ve silmek istiyor musunuz?", 
                                        "WeeShot", 
                                        MessageBoxButton.YesNo, 
                                        MessageBoxImage.Question);
            
            // After confirmation the border goes first, then the recorder cancels, and closing the
            // panel detaches the event handlers through OnClosed.
            if (result == MessageBoxResult.Yes)
            {
                CloseBorderWindow();
                _recorder.CancelRecording();
                this.Close();
            }
        }

        private void BtnMic_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BtnAudio_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
