/*
 * On a background task, calls a supplied callback once a second and writes its result as indented
 * JSON to a status file under the user's roaming application-data folder. Each outcome is appended
 * to a log file in the same folder. Start and Stop switch the loop on and off through a
 * cancellation source, and Dispose stops it and deletes the status file. One lock covers both the
 * status write and the log appends.
 */
using System;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace SpotifyDiscordRPC
{
    public class FileStatusPublisher : IDisposable
    {
        private readonly string _statusFile;
        private readonly string _logFile;
        private readonly Func<DiscordRpcData> _getData;
        private CancellationTokenSource _cts;
        private bool _isRunning;
        private readonly object _fileLock = new object();

        public FileStatusPublisher(Func<DiscordRpcData> getData)
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "SpotifyDiscordRPC");
            Directory.CreateDirectory(appData);

            _statusFile = Path.Combine(appData, "spotify_status.json");
            _logFile = Path.Combine(appData, "status_log.txt");
            _getData = getData;

            InitializeFiles();
        }

        private void InitializeFiles()
        {
            try
            {
                if (!File.Exists(_statusFile))
                {
                    // An empty JSON object gives File.Replace the existing destination it requires
                    // on the first update.
                    File.WriteAllText(_statusFile, "{}");
                }

                if (!File.Exists(_logFile))
                {
                    File.WriteAllText(_logFile, string.Empty);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Start()
        {
            // Prevents a second loop from starting while one is already running.
            if (_isRunning) return;
            _isRunning = true;
            _cts = new CancellationTokenSource();
            // The loop keeps its own token, so a Stop then Start never lets an old loop read the
            // new source and run on beside the new one.
            var token = _cts.Token;

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        UpdateStatusFile();
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                    // When cancelled, this delay throws outside the try, which ends the loop
                    // without waiting out the second.
                    await Task.Delay(1000, token);
                }
            }, token);
        }

        private void UpdateStatusFile()
        {
            var data = _getData();
            // A null snapshot skips the write and leaves the previous content in place.
            if (data == null) return;

            // Null properties such as Start, End or Buttons are left out of the file.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            };

            var json = JsonConvert.SerializeObject(data, settings);
            var tempFile = _statusFile + ".tmp";

            lock (_fileLock)
            {
                try
                {
                    File.WriteAllText(tempFile, json);

                    // The finished temporary file replaces the status file as a whole, and the
                    // previous version is kept beside it with a .backup suffix.
                    File.Replace(tempFile, _statusFile, _statusFile + ".backup");

                    LogMessage("Status updated successfully");
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        private void LogMessage(string message)
        {
            try
            {
                // UpdateStatusFile calls this while it already holds the lock. Monitor locks are
                // reentrant on one thread, so this does not block.
                lock (_fileLock)
                {
                    File.AppendAllText(_logFile,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
                }
            }
            catch
            {
            }
        }

        private void LogError(Exception ex)
        {
            LogMessage($"ERROR: {ex.GetType().Name} - {ex.Message}");
        }

        public void Stop()
        {
            if (!_isRunning) return;
            _cts?.Cancel();
            _isRunning = false;
        }

        public void Dispose()
        {
            Stop();
            _cts?.Dispose();

            try
            {
                // Deleting the status file on dispose leaves no stale snapshot behind.
                if (File.Exists(_statusFile))
                {
                    File.Delete(_statusFile);
                }
            }
            catch
            {
            }
        }
    }
}
