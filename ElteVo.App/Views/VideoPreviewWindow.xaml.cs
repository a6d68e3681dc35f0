/*
 * Plays a finished recording in a loop and offers the follow-up actions: play/pause, replay, show
 * in Explorer, delete, keep, or copy to another path. _isPlaying mirrors playback because the
 * play/pause button toggles on it. For that reason, every action that plays or pauses also updates
 * the flag, the button label and the overlay play button together. The player is closed before the
 * file is deleted and before the window closes on keep.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ElteVo.App.Views;
using ElteVo.Core.Services;

namespace ElteVo.App.Views
{
    public partial class VideoPreviewWindow : Window
    {
        private readonly AppCoordinator _coordinator;
        private readonly string _videoPath;
        /// <summary>
        /// Playback state is tracked here rather than read from the player; it becomes true when
        /// the video starts on load.
        /// </summary>
        private bool _isPlaying = false;

        public VideoPreviewWindow(AppCoordinator coordinator, string videoPath)
        {
            InitializeComponent();
            _coordinator = coordinator;
            _videoPath = videoPath;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A missing file shows a message and closes the window without ever setting a source
            // on the player.
            if (File.Exists(_videoPath))
            {
                // Video kaynağını ayarla, oynat ve otomatik döngüye al
                MediaPlayer.Source = new Uri(_videoPath);
                MediaPlayer.Play();
                _isPlaying = true;

                // Seeking back to zero and playing again at each end makes the clip loop
                // indefinitely.
                MediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            }
            else
            {
                MessageBox.Show("Video dosyası bulunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        private void MediaPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Looping leaves _isPlaying true, since playback never stops.
            MediaPlayer.Position = TimeSpan.Zero;
            MediaPlayer.Play();
        }

        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying)
            {
                MediaPlayer.Pause();
                BtnPlayPause.Content = "▶️ Oynat";
                BtnPlayOverlay.Visibility = Visibility.Visible;
                _isPlaying = false;
            }
            else
            {
                MediaPlayer.Play();
                BtnPlayPause.Content = "⏸️ Duraklat";
                BtnPlayOverlay.Visibility = Visibility.Hidden;
                _isPlaying = true;
            }
        }

        private void BtnReplay_Click(object sender, RoutedEventArgs e)
        {
            // Replay always leaves the player running from the start, whatever state it was in.
            MediaPlayer.Position = TimeSpan.Zero;
            MediaPlayer.Play();
            BtnPlayPause.Content = "⏸️ Duraklat";
            BtnPlayOverlay.Visibility = Visibility.Hidden;
            _isPlaying = true;
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing happens if the file has been removed since the preview opened.
                if (File.Exists(_videoPath))
                {
                    // Dosyayı seçili olarak klasörde aç
                    string argument = "/select,\"" + _videoPath + "\"";
                    System.Diagnostics.Process.Start("explorer.exe", argument);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Klasör açılamadı: {ex.Message}", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Bu videoyu silmek istediğinizden emin misiniz?", 
                                        "WeeShot", 
                                        MessageBoxButton.YesNo, 
                                        MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The player is closed before File.Delete runs; if deletion fails, the error
                    // is shown and the window stays open.
                    MediaPlayer.Close();
                    if (File.Exists(_videoPath))
                    {
                        File.Delete(_videoPath);
                    }
                    this.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Dosya silinemedi: {ex.Message}", "WeeShot Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Keeping the video only closes the player and the window; the file stays at its
            // recorded path.
            MediaPlayer.Close();
            this.Close();
        }

        private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = Path.GetFileName(_videoPath),
                DefaultExt = ".mp4",
                Filter = "MP4 Video (*.mp4)|*.mp4",
                Title = "Videoyu Farklı Kaydet"
            };

            // ShowDialog returns a nullable bool, so only an explicit true continues.
            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // Playback is paused before copying, and the controls are switched to their
                    // paused look.
                    MediaPlayer.Pause();
                    _isPlaying = false;
                    BtnPlayPause.Content = "▶️ Oynat";
                    BtnPlayOverlay.Visibility = Visibility.Visible;

                    // The copy overwrites an existing file of that name, and the original
                    // recording stays at its path with the window still open.
                    File.Copy(_videoPath, saveDialog.FileName, true);
                    MessageBox.Show("Video başarıyla farklı kaydedildi.", "WeeShot", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Video kopyalanamadı: {ex.Message}", "WeeShot Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
