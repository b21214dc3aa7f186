/*
 * Wraps a DiscordRpcClient so that setting, clearing and shutting down presence all run under one
 * lock. Initialize only creates the client and starts it. The ready flag is set later, when the
 * client raises OnReady, and is cleared on OnError. Until that flag is true, updates and clears
 * print a notice and do nothing. Dispose clears presence and deinitializes before it releases the
 * client.
 */
using DiscordRPC;
using System;

namespace SpotifyDiscordRPC
{
    public class DiscordRpcService : IDisposable
    {
        private DiscordRpcClient? _client;
        private bool _isInitialized;
        private readonly object _lock = new();

        public void Initialize(string clientId)
        {
            lock (_lock)
            {
                // Only a client that has reached OnReady stops this. A repeat call before that
                // point replaces the pending client.
                if (_isInitialized)
                    return;

                // A client from an earlier call that never became ready is released first.
                _client?.Dispose();
                _client = new DiscordRpcClient(clientId)
                {
                    Logger = new DiscordRPC.Logging.ConsoleLogger() { Level = DiscordRPC.Logging.LogLevel.Warning }
                };

                _client.OnReady += (sender, e) => {
                    Console.WriteLine("Discord RPC Ready for " + e.User.Username);
                    _isInitialized = true;
                };

                _client.OnError += (sender, e) => {
                    Console.WriteLine("Discord RPC Error: " + e.Message);
                    _isInitialized = false;
                };

                _client.Initialize();
            }
        }

        public void UpdatePresence(RichPresence presence)
        {
            lock (_lock)
            {
                if (!_isInitialized || _client == null || _client.IsDisposed)
                {
                    Console.WriteLine("Discord RPC not initialized");
                    return;
                }

                try
                {
                    // Any exception is logged and swallowed, so callers never learn whether the
                    // update failed.
                    _client.SetPresence(presence);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error updating presence: {ex.Message}");
                }
            }
        }

        public void ClearPresence()
        {
            lock (_lock)
            {
                if (!_isInitialized || _client == null || _client.IsDisposed)
                {
                    Console.WriteLine("Discord RPC not initialized");
                    return;
                }

                try
                {
                    _client.ClearPresence();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error clearing presence: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_client != null)
                {
                    if (_isInitialized)
                    {
                        // ClearPresence takes _lock again on the same thread, which the C# lock
                        // statement allows because it is reentrant.
                        ClearPresence();
                        _client.Deinitialize();
                    }
                    _client.Dispose();
                }
                _isInitialized = false;
            }
        }
    }
}
