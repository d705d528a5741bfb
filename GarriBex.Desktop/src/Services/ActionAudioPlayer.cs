/*
 * Plays an action's configured audio on the WPF dispatcher thread. Each call creates a new
 * MediaPlayer and keeps it in a shared list until playback ends or fails, so it stays referenced
 * while it plays. Dispose closes any player still in that list. Because the end handlers and
 * Dispose both change the list, every access to it takes a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using GarriBex.Core.Models;
using GarriBex.Infrastructure.Logging;

namespace GarriBex.Desktop.Services
{
    /// <summary>Reprodutor de áudio das ações</summary>
    public sealed class ActionAudioPlayer : IDisposable
    {
        private readonly List<MediaPlayer> _players = new();
        private readonly object _gate = new();

        /// <summary>Toca o áudio configurado da ação, se houver</summary>
        public void Play(RuleActionDefinition action, LiveEvent evt)
        {
            // Actions with no audio source do nothing, and no dispatcher work is queued.
            if (string.IsNullOrWhiteSpace(action.AudioUrl)) return;

            // MediaPlayer is created and used on the dispatcher thread. InvokeAsync queues that
            // work, so Play returns without waiting, and failures inside are only logged.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var uri = BuildUri(action.AudioUrl);
                    if (uri is null) return;

                    // Out-of-range volumes are clamped, so 1.5 becomes 1.0 and -0.2 becomes 0.0.
                    var player = new MediaPlayer
                    {
                        Volume = Math.Clamp(action.AudioVolume, 0.0, 1.0)
                    };

                    // Shared cleanup for both normal end and failure: it closes the player and
                    // removes it from the tracked list.
                    void OnMediaEnded(object? sender, EventArgs args)
                    {
                        try { player.Close(); } catch { }
                        lock (_gate) _players.Remove(player);
                    }

                    player.MediaEnded += OnMediaEnded;
                    player.MediaFailed += (_, e) =>
                    {
                        AppLogger.Info("Audio", $"Falha ao tocar áudio da ação '{action.Name}': {e.ErrorException?.Message}");
                        OnMediaEnded(null, EventArgs.Empty);
                    };
                    lock (_gate) _players.Add(player);
                    player.Open(uri);
                    player.Play();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Audio", "Falha iniciando áudio da ação.", ex);
                }
            });
        }

        /// <summary>
        /// An absolute URI string is used as given. Anything else is treated as a file path
        /// resolved against the current directory, and null is returned if that file does not
        /// exist. A path GetFullPath rejects throws, which lands in Play's catch.
        /// </summary>
        private static Uri? BuildUri(string value)
        {
            var trimmed = value.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute))
                return absolute;

            var path = Path.GetFullPath(trimmed);
            return File.Exists(path) ? new Uri(path, UriKind.Absolute) : null;
        }

        public void Dispose()
        {
            // Cleanup is skipped when there is no current Application. Invoke blocks until every
            // tracked player is closed.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                lock (_gate)
                {
                    foreach (var player in _players)
                    {
                        try { player.Close(); } catch { }
                    }
                    _players.Clear();
                }
            });
        }
    }
}
