/*
 * Starts the desktop app as a single instance and wires its services together. A named mutex
 * detects an already running copy, and a named pipe carries a SHOW message to it so it opens a
 * region capture. The first instance builds the services and loads a video recorder from an
 * optional assembly, using a placeholder if that fails. It then registers hotkeys against the main
 * window's handle and starts a region capture unless launched with --startup. AppCoordinator then
 * turns hotkeys and UI requests into capture overlays, pinned windows and the save, copy and
 * editor steps that follow a capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using ElteVo.Core.Services;
using ElteVo.App.Services;
using ElteVo.App.Views;
using ElteVo.Storage;
using ElteVo.Capture;
using WinForms = System.Windows.Forms;

namespace ElteVo.App
{
    public class App : Application
    {
        private SimpleServiceProvider? _serviceProvider;
        private AppCoordinator? _coordinator;
        /// <summary>
        /// Static so the mutex object stays referenced for the life of the process, keeping the
        /// name held while the first instance runs.
        /// </summary>
        private static Mutex? _appMutex;
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so a copy started in
        /// another logon session is also treated as a second instance.
        /// </summary>
        private const string AppMutexName = @"Global\WeeShotSingleInstanceMutex";
        /// <summary>
        /// Both the client side in OnStartup and the server loop in StartPipeServer must use this
        /// name for the SHOW handoff to connect.
        /// </summary>
        private const string PipeName = "WeeShotSingleInstancePipe";

        [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string AppID);

        public SimpleServiceProvider? ServiceProvider => _serviceProvider;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Set AppUserModelID for Toast Notifications and Taskbar Grouping
            try
            {
                SetCurrentProcessExplicitAppUserModelID("DraraNo.WeeShot");
            }
            catch { /* Fail silently if not supported */ }

            // Single instance check using a named mutex
            _appMutex = new Mutex(true, AppMutexName, out bool isFirstInstance);
            // isFirstInstance is false when the named mutex already existed, meaning another
            // process created it first.
            if (!isFirstInstance)
            {
                // İkinci bir başlatma oldu: Pipe üzerinden ilk instance'a "SHOW" komutu gönder
                try
                {
                    using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                    // Waits at most 1000 ms for the running instance's server; a timeout throws
                    // and is swallowed, so the second instance still exits without signalling.
                    pipeClient.Connect(1000);
                    using var writer = new StreamWriter(pipeClient);
                    // The server compares the whole stream content to "SHOW", so nothing else may
                    // be written; disposing the writer and client closes the pipe, which ends the
                    // server's ReadToEnd.
                    writer.Write("SHOW");
                    writer.Flush();
                }
                catch { /* Pipe connection failed, fail silently */ }

                // İkinci instance'ı kapat
                System.Windows.Application.Current.Shutdown();
                // Returning before base.OnStartup keeps the second instance from building
                // services, windows or hotkeys while shutdown proceeds.
                return;
            }

            base.OnStartup(e);

            // Named Pipe Server başlatma
            StartPipeServer();

            // Initialize ServiceProvider
            _serviceProvider = new SimpleServiceProvider();

            // Ensure default directories exist
            try
            {
                var picturesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "WeeShot");
                var videosPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "WeeShot");
                var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeeShot");

                if (!Directory.Exists(picturesPath)) Directory.CreateDirectory(picturesPath);
                if (!Directory.Exists(videosPath)) Directory.CreateDirectory(videosPath);
                if (!Directory.Exists(appDataPath)) Directory.CreateDirectory(appDataPath);
            }
            catch { }

            // Instantiate core services
            var settingsService = new SettingsService();
            var sessionService = new SessionService();
            var fileStorageService = new FileStorageService();
            var clipboardService = new ClipboardService();
            var captureService = new ScreenshotCaptureService();
            // Stays null unless the reflection block below produces a usable instance.
            IVideoRecordingService? recordingService = null;

            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var recordingDllPath = Path.Combine(baseDir, "ElteVo.Recording.dll");
                // The recording assembly is optional; without the file the placeholder service is
                // used.
                if (File.Exists(recordingDllPath))
                {
                    var asm = System.Reflection.Assembly.LoadFrom(recordingDllPath);
                    var serviceType = asm.GetType("ElteVo.Recording.VideoRecordingService");
                    // Requires both that the type exists under this exact name and that it
                    // implements IVideoRecordingService, otherwise the cast below could not
                    // succeed.
                    if (serviceType != null && typeof(IVideoRecordingService).IsAssignableFrom(serviceType))
                    {
                        // Activator.CreateInstance needs a public parameterless constructor; if it
                        // throws, the catch below leaves recordingService null.
                        recordingService = (IVideoRecordingService?)Activator.CreateInstance(serviceType);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore recording service load issues
            }

            if (recordingService == null)
            {
                // Any failure path above (missing file, missing type, wrong interface, load or
                // constructor error) ends here, so the coordinator receives a non-null recorder.
                recordingService = new DummyVideoRecordingService();
            }
            var hotkeyService = new HotkeyService();
            var windowManagerService = new WindowManagerService();

            // Register services
            _serviceProvider.Register<ISettingsService>(settingsService);
            _serviceProvider.Register<ISessionService>(sessionService);
            _serviceProvider.Register<IFileStorageService>(fileStorageService);
            _serviceProvider.Register<IClipboardService>(clipboardService);
            _serviceProvider.Register<IScreenshotCaptureService>(captureService);
            _serviceProvider.Register<IVideoRecordingService>(recordingService);
            _serviceProvider.Register<IHotkeyService>(hotkeyService);
            _serviceProvider.Register<IWindowManagerService>(windowManagerService);

            // Initialize AppCoordinator (manages hotkeys, capture, recording, clipboard, overlay mode)
            _coordinator = new AppCoordinator(
                captureService,
                sessionService,
                settingsService,
                clipboardService,
                fileStorageService,
                windowManagerService,
                recordingService,
                hotkeyService);

            // The coordinator is registered by its concrete type, so lookups must use
            // typeof(AppCoordinator), not an interface.
            _serviceProvider.Register<AppCoordinator>(_coordinator);

            // Set Factory in WindowManagerService to resolve circular dependency
            windowManagerService.ScreenshotWindowFactory = session => new ScreenshotWindow(_coordinator, session);

            // Check if started on windows startup
            bool isStartup = false;
            foreach (var arg in e.Args)
            {
                // Matched case-insensitively anywhere in the argument list, so --STARTUP also
                // suppresses the initial capture.
                if (arg.Equals("--startup", StringComparison.OrdinalIgnoreCase))
                    isStartup = true;
            }

            var mainWindow = new MainWindow(_coordinator);
            // Assigning Application.MainWindow is what TriggerRegionCapture, TriggerVideoRecording
            // and CancelCapture later read to hide and restore this window.
            MainWindow = mainWindow;
            
            // Register hotkeys now that window handle is created
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(mainWindow).EnsureHandle();
            
            // Initialize Tray Icon
            mainWindow.SetupTrayIcon();

            // Runs after EnsureHandle, because hotkey registration needs a real window handle and
            // EnsureHandle creates one without showing the window.
            _coordinator.HotkeyService.RegisterHotkeys(windowHandle, _coordinator.SettingsService.CurrentSettings);

            // Start region capture immediately ONLY if NOT in startup mode
            if (!isStartup)
            {
                // Passing 0 means no countdown; the capture still waits 200 ms first if the main
                // window is visible.
                _coordinator.TriggerRegionCapture(0);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and loops for the process lifetime, serving one client per
        /// iteration: each pass creates a fresh server stream, blocks until a client connects,
        /// reads until the client closes, then disposes and starts over.
        /// </summary>
        private void StartPipeServer()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                        server.WaitForConnection();
                        using var reader = new StreamReader(server);
                        // ReadToEnd returns only after the client closes its end, so a client that
                        // never closes holds this loop.
                        var message = reader.ReadToEnd();
                        if (message == "SHOW")
                        {
                            // Dispatch to main UI thread
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                // The null-conditional matters because this server starts before
                                // _coordinator is assigned in OnStartup; a SHOW arriving that
                                // early is dropped.
                                _coordinator?.TriggerRegionCapture();
                            });
                        }
                    }
                    catch
                    {
                        // Pauses a second after any pipe error so a persistent failure does not
                        // spin the loop at full speed.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            });
        }

        /// <summary>
        /// WPF windows and the clipboard require the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }
    }

    // Simple Dependency Injection container
    public class SimpleServiceProvider
    {
        /// <summary>
        /// Keyed by the type given to Register, not the implementation's runtime type, so one
        /// object can be registered under several keys.
        /// </summary>
        private readonly Dictionary<Type, object> _services = new();

        /// <summary>
        /// A later Register for the same T replaces the earlier entry; implementation is not
        /// checked against T here.
        /// </summary>
        public void Register<T>(object implementation)
        {
            _services[typeof(T)] = implementation;
        }

        /// <summary>
        /// Returns null for unregistered types instead of throwing, so callers must handle null.
        /// </summary>
        public object? GetService(Type serviceType)
        {
            _services.TryGetValue(serviceType, out var service);
            return service;
        }
    }

    // Coordination and state tracking of active overlays
    public class AppCoordinator
    {
        private readonly IScreenshotCaptureService _captureService;
        private readonly ISessionService _sessionService;
        public ISettingsService SettingsService => _settingsService;
        private readonly ISettingsService _settingsService;
        private readonly IClipboardService _clipboardService;
        private readonly IFileStorageService _fileStorageService;
        private readonly IWindowManagerService _windowManagerService;
        private readonly IVideoRecordingService _videoRecordingService;
        private readonly IHotkeyService _hotkeyService;

        public ISessionService SessionService => _sessionService;
        public IWindowManagerService WindowManagerService => _windowManagerService;
        public IVideoRecordingService VideoRecordingService => _videoRecordingService;
        public IHotkeyService HotkeyService => _hotkeyService;

        /// <summary>
        /// Raised only by OpenMainWindow; with no subscriber nothing happens.
        /// </summary>
        public event Action? OpenTrayWindowRequested;
        
        public string? PendingInitialTool { get; set; } = null;

        /// <summary>
        /// Capture and video overlays currently on screen, at most one entry per window thanks to
        /// the Contains check in RegisterOverlay.
        /// </summary>
        private readonly List<Window> _activeOverlays = new();
        /// <summary>
        /// Entries remove themselves through the Closed handler added in RegisterPinnedWindow.
        /// </summary>
        private readonly List<Window> _pinnedWindows = new();

        public AppCoordinator(
            IScreenshotCaptureService captureService,
            ISessionService sessionService,
            ISettingsService settingsService,
            IClipboardService clipboardService,
            IFileStorageService fileStorageService,
            IWindowManagerService windowManagerService,
            IVideoRecordingService videoRecordingService,
            IHotkeyService hotkeyService)
        {
            _captureService = captureService;
            _sessionService = sessionService;
            _settingsService = settingsService;
            _clipboardService = clipboardService;
            _fileStorageService = fileStorageService;
            _windowManagerService = windowManagerService;
            _videoRecordingService = videoRecordingService;
            _hotkeyService = hotkeyService;

            // Subscribed for the coordinator's lifetime, so hotkey presses route to
            // OnHotkeyTriggered.
            _hotkeyService.HotkeyTriggered += OnHotkeyTriggered;
        }

        private void OnHotkeyTriggered(string action)
        {
            // Action names must match these strings exactly; any other value is ignored without
            // error.
            switch (action)
            {
                case "RegionCapture":
                    TriggerRegionCapture();
                    break;
                case "WindowCapture":
                    TriggerWindowCapture();
                    break;
                case "ScreenCapture":
                    TriggerFullscreenCapture();
                    break;
                case "VideoRecord":
                    TriggerVideoRecording();
                    break;
            }
        }

        public void RegisterOverlay(Window overlay)
        {
            if (!_activeOverlays.Contains(overlay))
            {
                _activeOverlays.Add(overlay);
            }
        }

        public void UnregisterOverlay(Window overlay)
        {
            _activeOverlays.Remove(overlay);
        }

        public void HideAllOverlays()
        {
            // Iterates the live list, so overlays stay registered and can be closed later by
            // CloseAllOverlays.
            foreach (var window in _activeOverlays)
            {
                try
                {
                    window.Hide();
                }
                catch { /* Ignore hide errors */ }
            }
        }

        public void CloseAllOverlays()
        {
            // Copies and clears first, because a List throws if modified during enumeration, and
            // closing a window may lead back into UnregisterOverlay.
            var snapshot = new List<Window>(_activeOverlays);
            _activeOverlays.Clear();

            foreach (var window in snapshot)
            {
                try
                {
                    window.Close();
                }
                catch { /* Ignore close errors */ }
            }
        }

        public void RegisterPinnedWindow(Window win)
        {
            if (!_pinnedWindows.Contains(win))
            {
                _pinnedWindows.Add(win);
                win.Closed += (s, e) => _pinnedWindows.Remove(win);
            }
        }

        public void CloseAllPinnedWindows()
        {
            // A copy is enumerated because each Close fires the Closed handler that removes the
            // window from _pinnedWindows.
            foreach (var win in new List<Window>(_pinnedWindows))
            {
                try { win.Close(); } catch { }
            }
            // Clears any entries whose Close threw and so never ran their removal handler.
            _pinnedWindows.Clear();
        }

        public void CancelCapture(bool wasMainWindowVisible)
        {
            CloseAllOverlays();

            if (wasMainWindowVisible)
            {
                // Dispatcher.Invoke lets this be called from a non-UI thread while still showing
                // the window on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.MainWindow?.Show();
                    Application.Current.MainWindow?.Focus();
                });
            }
        }

        /// <summary>
        /// The total wait before snapshots is the hide pause plus the countdown: with the main
        /// window visible and delaySeconds 3, that is 200 + 3000 = 3200 ms.
        /// </summary>
        public async void TriggerRegionCapture(int delaySeconds = 0)
        {
            // Captured by the lambda and handed to every overlay so cancelling can decide whether
            // to bring the main window back.
            bool wasVisible = false;

            // Ensure activation on UI Thread
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var mainWin = Application.Current.MainWindow;
                if (mainWin != null && mainWin.IsVisible)
                {
                    wasVisible = true;
                    mainWin.Hide();

                    // Wait briefly so hide animation/render completes
                    await Task.Delay(200);
                }

                if (delaySeconds > 0)
                {
                    await Task.Delay(delaySeconds * 1000);
                }

                // Closes overlays from any earlier capture before new ones are made, so two
                // sessions do not stack.
                CloseAllOverlays();

                // Take silent snapshots and show overlays
                var screens = WinForms.Screen.AllScreens;
                for (int i = 0; i < screens.Length; i++)
                {
                    try
                    {
                        var screen = screens[i];
                        // The monitor index i is the same position as in Screen.AllScreens,
                        // pairing each snapshot with the screen the overlay is placed on.
                        var snapshot = _captureService.CaptureMonitor(i, _settingsService.CurrentSettings.IncludeCursorInScreenshot);

                        var overlay = new Views.CaptureOverlayWindow(this, screen, snapshot);
                        overlay.WasMainWindowVisible = wasVisible;
                        overlay.Show();
                    }
                    catch (Exception)
                    {
                        // Ignore individual monitor failures
                    }
                }
            });
        }

        public void TriggerWindowCapture()
        {
            try
            {
                // Errors are reported to the user in a message box here, unlike region capture,
                // which skips failing monitors silently.
                var bitmap = _captureService.CaptureActiveWindow(true, _settingsService.CurrentSettings.IncludeCursorInScreenshot);
                ProcessCapturedBitmap(bitmap);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Aktif pencere yakalanamadı: " + ex.Message, "WeeShot Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void TriggerFullscreenCapture()
        {
            try
            {
                var bitmap = _captureService.CaptureFullscreen(_settingsService.CurrentSettings.IncludeCursorInScreenshot);
                ProcessCapturedBitmap(bitmap);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Tam ekran yakalanamadı: " + ex.Message, "WeeShot Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void TriggerVideoRecording()
        {
            // Same visible-window handoff as region capture, but there is no 200 ms pause after
            // hiding.
            bool wasVisible = false;

            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWin = Application.Current.MainWindow;
                if (mainWin != null && mainWin.IsVisible)
                {
                    wasVisible = true;
                    mainWin.Hide();
                }

                CloseAllOverlays();

                // Show video overlay windows
                var screens = WinForms.Screen.AllScreens;
                for (int i = 0; i < screens.Length; i++)
                {
                    try
                    {
                        var screen = screens[i];
                        // Passes false for the cursor flag, so the recording overlay's snapshot
                        // leaves out the cursor regardless of settings.
                        var snapshot = _captureService.CaptureMonitor(i, false);

                        var overlay = new Views.VideoOverlayWindow(this, screen, snapshot);
                        overlay.WasMainWindowVisible = wasVisible;
                        overlay.Show();
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Order matters: the session is created and its image stored before the optional
        /// clipboard, auto-save and editor steps, so the editor window receives a session that
        /// already holds the image.
        /// </summary>
        public void ProcessCapturedBitmap(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            if (_settingsService.CurrentSettings.PlayCaptureSound)
            {
                PlayCameraSound();
            }

            // Save original to session
            var session = _sessionService.CreateNewSession(bitmap.PixelWidth, bitmap.PixelHeight);
            _sessionService.SaveSessionImage(session, bitmap);

            // Auto-copy to clipboard
            if (_settingsService.CurrentSettings.AutoCopyClipboard)
            {
                _clipboardService.CopyImage(bitmap);
            }

            // Auto-save to disk
            if (_settingsService.CurrentSettings.AutoSave)
            {
                // Only the file-name extension is lowercased, for example a format of "PNG" yields
                // extension "png", while SaveImage still gets the setting unchanged.
                string defaultExt = _settingsService.CurrentSettings.DefaultImageFormat.ToLower();
                string fileName = _fileStorageService.GenerateDefaultFileName(defaultExt, false);
                string filePath = Path.Combine(_settingsService.CurrentSettings.AutoSaveDirectory, fileName);

                // The session is marked saved and its metadata rewritten only when SaveImage
                // reports success; on false the session stays unsaved with no error shown.
                if (_fileStorageService.SaveImage(bitmap, filePath, _settingsService.CurrentSettings.DefaultImageFormat, _settingsService.CurrentSettings.JpgQuality))
                {
                    session.IsSaved = true;
                    session.SavedFilePath = filePath;
                    _sessionService.SaveSessionMetadata(session);
                }
            }

            // Open overlay editor window if configured, otherwise just keep silently in clipboard.
            if (_settingsService.CurrentSettings.OpenEditorAfterCapture)
            {
                // When this setting is off, the capture remains only in the session store and, if
                // enabled, the clipboard or auto-save file.
                _windowManagerService.OpenScreenshotWindow(session);
            }
        }

        /// <summary>
        /// Only raises OpenTrayWindowRequested; whoever subscribed decides what to open.
        /// </summary>
        public void OpenMainWindow()
        {
            OpenTrayWindowRequested?.Invoke();
        }

        public void PlayCameraSound()
        {
            try
            {
                // Plays the system Asterisk sound; any failure is ignored so a sound problem never
                // interrupts the capture.
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch { }
        }
    }
}
