/*
 * While enabled, polls the Spotify Web API currently-playing endpoint once a second and shows the
 * track's title, artist, album, cover and progress. It also keeps the latest track so
 * FileStatusPublisher can turn it into a DiscordRpcData snapshot through GenerateRpcData. Enabling
 * starts the timer, the publisher and a discord_rpc.py script run with the python command;
 * disabling stops all three. Settings come from AppConfig, and a missing client id, secret or
 * access token opens the settings dialog. A 401 response triggers a token refresh and a retry, and
 * a file watcher copies the last line of a status log into StatusText.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics; 
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SpotifyDiscordRPC
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Loaded once. Reload re-reads it after the settings dialog, and Save persists the enabled
        /// flag and any refreshed access token.
        /// </summary>
        private readonly AppConfig _config = AppConfig.Load();
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so each UpdateStatusAsync call starts there.
        /// </summary>
        private readonly DispatcherTimer _updateTimer = new DispatcherTimer();
        /// <summary>
        /// Calls GenerateRpcData from its own background task, so it reads _currentTrack and
        /// _trackStartTime off the UI thread.
        /// </summary>
        private readonly FileStatusPublisher _filePublisher;
        private Process _pythonProcess; 
        private FileSystemWatcher _logWatcher;
        private SpotifyTrack _currentTrack;
        /// <summary>
        /// The UTC moment the current track would have been at position zero; Start and End in the
        /// snapshot are computed from it.
        /// </summary>
        private DateTime _trackStartTime;

        private string _statusText = "Ready";
        private bool _isRpcEnabled;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsRpcEnabled
        {
            get => _isRpcEnabled;
            // Acts only on a real change. It then saves the flag and starts or stops the timer,
            // the publisher and the script together.
            set
            {
                if (_isRpcEnabled != value)
                {
                    _isRpcEnabled = value;
                    OnPropertyChanged(nameof(IsRpcEnabled));
                    _config.IsRpcEnabled = value;
                    _config.Save();

                    if (value)
                    {
                        _updateTimer.Start();
                        _filePublisher.Start();
                        StartPythonScript();
                    }
                    else
                    {
                        _updateTimer.Stop();
                        _filePublisher.Stop();
                        StopPythonScript();
                    }
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public MainWindow()
        {
            // Named controls exist only after InitializeComponent, and DataContext = this lets the
            // XAML bind to IsRpcEnabled and StatusText.
            InitializeComponent();
            this.DataContext = this;
            StartLogMonitor();

            _filePublisher = new FileStatusPublisher(GenerateRpcData);

            _updateTimer.Interval = TimeSpan.FromSeconds(1);
            _updateTimer.Tick += async (s, e) => await UpdateStatusAsync();

            // Initialization waits for Loaded because it may open a modal settings dialog that
            // needs the window to be up.
            Loaded += (s, e) => InitializeApplication();
            StateChanged += MainWindow_StateChanged;
            Closed += (s, e) => Cleanup();
        }

        /// <summary>
        /// Runs on the publisher's task. With no track it returns an idle placeholder; otherwise it
        /// maps the track's fields and truncates long text.
        /// </summary>
        private DiscordRpcData GenerateRpcData()
        {
            if (_currentTrack == null)
            {

                return new DiscordRpcData
                {
                    Details = "Не играет",
                    State = "Ожидание трека...",
                    LargeImage = "spotify"
                };
            }

            return new DiscordRpcData
            {
                Details = _currentTrack.Title?.Length > 128
                    ? _currentTrack.Title.Substring(0, 125) + "..."
                    : _currentTrack.Title, 

                State = _currentTrack.Artist?.Length > 128
                    ? _currentTrack.Artist.Substring(0, 125) + "..."
                    : _currentTrack.Artist,


                LargeImage = _currentTrack.CoverArtUrl ?? "spotify",
                LargeText = _currentTrack.Album,

                Start = _currentTrack.IsPlaying
                    ? ((DateTimeOffset)_trackStartTime).ToUnixTimeSeconds()
                    : null,

                End = _currentTrack.IsPlaying
                    ? ((DateTimeOffset)_trackStartTime.AddMilliseconds(_currentTrack.DurationMs)).ToUnixTimeSeconds()
                    : null,

                SmallImage = _currentTrack.IsPlaying ? "play" : "pause",
                SmallText = _currentTrack.IsPlaying ? "Слушает" : "На паузе",

                Buttons = !string.IsNullOrEmpty(_currentTrack.Url)
                    ? new[] { new { label = "Слушать", url = _currentTrack.Url } }
                    : null
            };
        }

        /// <summary>
        /// Looks for the script next to the executable and runs it hidden through python found on
        /// the PATH; the quotes keep a path with spaces intact. A missing script or a launch
        /// failure is reported in StatusText rather than thrown.
        /// </summary>
        private void StartPythonScript()
        {
            try
            {
                string scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "discord_rpc.py");
                if (File.Exists(scriptPath))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "python",
                        Arguments = $"\"{scriptPath}\"",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    _pythonProcess = new Process { StartInfo = startInfo };
                    _pythonProcess.Start();
                    StatusText = "Python скрипт запущен";
                }
                else
                {
                    StatusText = "Python скрипт не найден";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"Ошибка запуска Python: {ex.Message}";
            }
        }

        private void StopPythonScript()
        {
            try
            {
                // Only a live process is killed; one that ended by itself is released as well, and
                // the reference is dropped so a later call finds nothing to stop.
                if (_pythonProcess != null && !_pythonProcess.HasExited)
                {
                    _pythonProcess.Kill();
                    // Waits at most one second for the killed process to exit.
                    _pythonProcess.WaitForExit(1000);
                    StatusText = "Python скрипт остановлен";
                }
                _pythonProcess?.Dispose();
                _pythonProcess = null;
            }
            catch (Exception)
            {
                // Игнорируем ошибки остановки
            }
        }

        /// <summary>
        /// Watches status_log.txt in the application's base directory for writes and shows its last
        /// non-empty line as the status.
        /// </summary>
        private void StartLogMonitor()
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "status_log.txt");

            var watcher = new FileSystemWatcher
            {
                Path = AppDomain.CurrentDomain.BaseDirectory,
                Filter = "status_log.txt",
                NotifyFilter = NotifyFilters.LastWrite
            };

            watcher.Changed += (s, e) =>
            {
                // Watcher events arrive on a worker thread, so the read and the StatusText update
                // are moved to the UI thread.
                Dispatcher.Invoke(async () =>
                {
                    try
                    {
                        // A short pause gives the writer time to finish before the last line is
                        // read.
                        await Task.Delay(100);
                        string lastLine = File.ReadLines(logFile).LastOrDefault();
                        if (!string.IsNullOrEmpty(lastLine))
                        {
                            StatusText = lastLine;
                        }
                    }
                    catch
                    {
                        // Игнорируем ошибки чтения лога
                    }
                });
            };

            watcher.EnableRaisingEvents = true;
            // Kept so Cleanup can release it when the window closes.
            _logWatcher = watcher;
        }

        /// <summary>
        /// Blocks until GetCurrentSpotifyTrack finishes; any exception surfacing through Result
        /// yields null.
        /// </summary>
        private SpotifyTrack GetCurrentTrackSync()
        {
            try
            {
                return GetCurrentSpotifyTrack().Result;
            }
            catch
            {
                return null;
            }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                maximizeButton.Content = "❐";
                maximizeButton.ToolTip = "Восстановить";
            }
            else
            {
                maximizeButton.Content = "□";
                maximizeButton.ToolTip = "Развернуть";
            }
        }

        /// <summary>
        /// Title-bar handler: a double click toggles maximize and a single left press starts a
        /// window drag.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    ToggleMaximize();
                }
                else
                {
                    DragMove();
                }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void ToggleMaximize()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// On OK, reloads the saved settings and runs initialization again, which reapplies the
        /// token and the enabled flag.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow();
            settingsWindow.Owner = this;
            if (settingsWindow.ShowDialog() == true)
            {
                _config.Reload();
                InitializeApplication();
            }
        }

        /// <summary>
        /// With a valid config, sets the bearer token and applies the saved enabled flag. Otherwise
        /// it opens the settings dialog and calls itself again after each OK, so it repeats until
        /// the config is valid or the dialog is cancelled.
        /// </summary>
        private void InitializeApplication()
        {
            if (IsConfigValid())
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _config.SpotifyAccessToken);

                IsRpcEnabled = _config.IsRpcEnabled;
                StatusText = "Приложение инициализировано";
            }
            else
            {
                StatusText = "Пожалуйста, настройте приложение";
                var settingsWindow = new SettingsWindow();
                if (settingsWindow.ShowDialog() == true)
                {
                    _config.Reload();
                    InitializeApplication();
                }
            }
        }

        private bool IsConfigValid()
        {
            // Only the client id, the secret and the access token are checked; the refresh token
            // is not.
            return !string.IsNullOrEmpty(_config.SpotifyClientId) &&
                   !string.IsNullOrEmpty(_config.SpotifyClientSecret) &&
                   !string.IsNullOrEmpty(_config.SpotifyAccessToken);
        }

        private async Task UpdateStatusAsync()
        {
            try
            {
                var track = await GetCurrentSpotifyTrack();

                // The start time is reset when nothing is playing or the title or artist changes.
                // While both stay the same it keeps its first value, even if progress jumps.
                if (track == null ||
                    _currentTrack == null ||
                    track.Title != _currentTrack.Title ||
                    track.Artist != _currentTrack.Artist)
                {
                    // For example, a ProgressMs of 30000 at 12:00:30 UTC gives a start of
                    // 12:00:00.
                    _trackStartTime = DateTime.UtcNow.AddMilliseconds(-(track?.ProgressMs ?? 0));
                }

                // Every poll replaces the track, so progress and pause reach the window and the
                // status file.
                _currentTrack = track;

                if (_currentTrack == null)
                {
                    ClearUI();
                }
                else
                {
                    UpdateUI(_currentTrack);
                }
            }
            catch (Exception ex)
            {
                // GetCurrentSpotifyTrack already turns its own failures into null, so errors
                // reaching here come from the UI update.
                StatusText = $"Ошибка: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs from the Closed handler. All steps share one try, so the first failure skips the
        /// rest.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                StopPythonScript();
                _filePublisher.Dispose();
                _updateTimer.Stop();
                _httpClient.Dispose();
                _logWatcher.Dispose();
            }
            catch (Exception)
            {
                // Игнорируем ошибки освобождения ресурсов
            }
        }

        private async Task<SpotifyTrack> GetCurrentSpotifyTrack()
        {
            try
            {
                // Set again on every request because RefreshSpotifyToken leaves a Basic header on
                // the shared client.
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _config.SpotifyAccessToken);

                var response = await _httpClient.GetAsync("https://api.spotify.com/v1/me/player/currently-playing");

                // 204 means nothing is playing; null makes the caller clear the view.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    return null;
                }

                // After a refresh, the request is made again by a recursive call that uses the
                // newly saved access token.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await RefreshSpotifyToken();
                    return await GetCurrentSpotifyTrack();
                }

                // Any other status is parsed as a body; fields absent from it come out null, empty
                // or zero.
                var content = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(content);

                return new SpotifyTrack
                {
                    Title = json["item"]?["name"]?.ToString(),
                    Artist = json["item"]?["artists"]?.Select(a => a["name"].ToString()).ToArray() is var artists && artists != null ? string.Join(", ", artists) : "",

                    Url = json["item"]?["external_urls"]?["spotify"]?.ToString(),
                    CoverArtUrl = json["item"]?["album"]?["images"]?[0]?["url"]?.ToString(),
                    Album = json["item"]?["album"]?["name"]?.ToString(),
                    ProgressMs = json["progress_ms"]?.Value<long>() ?? 0,
                    DurationMs = json["item"]?["duration_ms"]?.Value<long>() ?? 0,
                    IsPlaying = json["is_playing"]?.Value<bool>() ?? false
                };
            }
            catch (Exception)
            {
                // Network and parse failures alike yield null, which the caller treats as nothing
                // playing.
                return null;
            }
        }

        /// <summary>
        /// Sends the client id and secret as a Base64 Basic header with a refresh_token grant,
        /// stores the returned access token and saves the config. A response without access_token
        /// stores null, and any failure only sets StatusText.
        /// </summary>
        private async Task RefreshSpotifyToken()
        {
            try
            {
                var authHeader = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes($"{_config.SpotifyClientId}:{_config.SpotifyClientSecret}"));

                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", authHeader);

                var tokenResponse = await _httpClient.PostAsync(
                    "https://accounts.spotify.com/api/token",
                    new FormUrlEncodedContent(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new System.Collections.Generic.KeyValuePair<string, string>("refresh_token", _config.SpotifyRefreshToken)
                    }));

                var tokenContent = await tokenResponse.Content.ReadAsStringAsync();
                var tokenJson = JObject.Parse(tokenContent);

                _config.SpotifyAccessToken = tokenJson["access_token"]?.ToString();
                _config.Save();
            }
            catch (Exception)
            {
                StatusText = "Ошибка обновления токена Spotify";
            }
        }

        private void UpdateUI(SpotifyTrack track)
        {
            // Marshalled through the dispatcher so the controls are touched on the UI thread.
            Dispatcher.Invoke(() =>
            {
                trackTitle.Text = track.Title ?? "Не играет";
                trackArtist.Text = track.Artist ?? "";
                trackAlbum.Text = track.Album ?? "";

                if (!string.IsNullOrEmpty(track.CoverArtUrl))
                {
                    try
                    {
                        // A URL that cannot be parsed falls back to the bundled default cover.
                        albumArt.Source = new BitmapImage(new Uri(track.CoverArtUrl));
                    }
                    catch
                    {
                        albumArt.Source = new BitmapImage(new Uri("pack://application:,,,/default_album.png"));
                    }
                }
                else
                {
                    albumArt.Source = new BitmapImage(new Uri("pack://application:,,,/default_album.png"));
                }

                // Progress and times are updated only when the duration is known; otherwise the
                // previous values stay. For example, 185000 ms is shown as 3:05.
                if (track.DurationMs > 0)
                {
                    trackProgress.Maximum = track.DurationMs;
                    trackProgress.Value = track.ProgressMs;
                    currentTimeText.Text = TimeSpan.FromMilliseconds(track.ProgressMs).ToString(@"m\:ss");
                    totalTimeText.Text = TimeSpan.FromMilliseconds(track.DurationMs).ToString(@"m\:ss");
                }
            });
        }

        /// <summary>
        /// Resets every track control to the idle state shown when nothing is playing.
        /// </summary>
        private void ClearUI()
        {
            Dispatcher.Invoke(() =>
            {
                trackTitle.Text = "Не играет";
                trackArtist.Text = "";
                trackAlbum.Text = "";
                albumArt.Source = new BitmapImage(new Uri("pack://application:,,,/default_album.png"));
                trackProgress.Value = 0;
                currentTimeText.Text = "0:00";
                totalTimeText.Text = "0:00";
            });
        }

        /// <summary>
        /// Stops the script and releases the publisher, timer and HTTP client. base.OnClosed then
        /// raises Closed, so Cleanup's handler runs after these steps.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopPythonScript();
            _filePublisher.Dispose();
            _updateTimer.Stop();
            _httpClient.Dispose();
            base.OnClosed(e);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
