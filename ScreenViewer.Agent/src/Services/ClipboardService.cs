using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;
using System.Security.Cryptography;
using System.Linq;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Service for handling clipboard operations between agent and viewer with background monitoring
    /// </summary>
    public class ClipboardService : IClipboardService, IDisposable
    {
        private readonly ILogger<ClipboardService> _logger;
        private readonly object _lock = new();
        private Task? _monitorTask;
        private readonly Func<uint> _getSequence;
        private readonly Func<Task<ClipboardData?>> _readClipboard;
        private CancellationTokenSource? _cts;
        private string? _lastHashSent;
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        public ClipboardService(ILogger<ClipboardService> logger)
            : this(logger, GetClipboardSequenceNumber, null)
        {
        }

        internal ClipboardService(
            ILogger<ClipboardService> logger,
            Func<uint> getSequence,
            Func<Task<ClipboardData?>>? readClipboard)
        {
            _logger = logger;
            _getSequence = getSequence;
            _readClipboard = readClipboard ?? GetClipboardDataAsync;
        }

        private static T? ExecuteSta<T>(Func<T?> func)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                return func();
            }
            T? result = default;
            Exception? captured = null;
            var thread = new Thread(() =>
            {
                try { result = func(); }
                catch (Exception ex) { captured = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();
            if (captured != null)
            {
                throw captured;
            }
            return result;
        }

        private static void ExecuteSta(Action action)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                action();
                return;
            }
            Exception? captured = null;
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception ex) { captured = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();
            if (captured != null)
            {
                throw captured;
            }
        }

        public async Task<ClipboardData?> GetClipboardDataAsync()
        {
            try
            {
                return await Task.Run(() => ExecuteSta<ClipboardData?>(() =>
                {
                    if (Clipboard.ContainsText())
                    {
                        var text = Clipboard.GetText();
                        return new ClipboardData
                        {
                            Type = "text",
                            Text = text,
                            Data = Array.Empty<byte>()
                        };
                    }
                    else if (Clipboard.ContainsImage())
                    {
                        using var image = Clipboard.GetImage();
                        if (image != null)
                        {
                            using var stream = new MemoryStream();
                            using (var bitmap = new Bitmap(image))
                            {
                                bitmap.Save(stream, ImageFormat.Png);
                            }
                            return new ClipboardData
                            {
                                Type = "image",
                                Data = stream.ToArray()
                            };
                        }
                    }

                    if (Clipboard.ContainsFileDropList())
                    {
                        var files = Clipboard.GetFileDropList().Cast<string>().ToList();
                        return new ClipboardData
                        {
                            Type = "files",
                            FileNames = files
                        };
                    }

                    return null;
                }));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "GetClipboardDataAsync failed (likely headless/service session)");
                return null;
            }
        }

        public async Task SetClipboardDataAsync(ClipboardData data)
        {
            try
            {
                await Task.Run(() => ExecuteSta(() =>
                {
                    if (data.Type == "text" && data.Text != null)
                    {
                        Clipboard.SetText(data.Text);
                    }
                    else if (data.Type == "image" && data.Data != null && data.Data.Length > 0)
                    {
                        using var stream = new MemoryStream(data.Data);
                        using var image = new Bitmap(stream);
                        Clipboard.SetImage(image);
                    }
                    else if (data.Type == "files" && data.FileNames != null && data.FileNames.Count > 0)
                    {
                        var col = new StringCollection();
                        foreach (var f in data.FileNames) col.Add(f);
                        Clipboard.SetFileDropList(col);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Swallow clipboard COM errors when process is headless (session 0) or lacks user desktop interaction.
                _logger.LogDebug(ex, "SetClipboardDataAsync failed (may lack desktop interaction)");
            }
        }
        public void StartMonitoring(Func<ClipboardData, Task> onChange, long maxBytes = 8_000_000, int intervalMs = 600)
        {
            lock (_lock)
            {
                if (_cts != null) return; // already started
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                var cancellation = _cts;
                _monitorTask = Task.Run(async () =>
                {
                    uint lastSeq = 0;
                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            try
                            {
                                var seq = _getSequence();
                                if (seq != 0 && seq != lastSeq)
                                {
                                    var data = await _readClipboard();
                                    token.ThrowIfCancellationRequested();
                                    if (data != null)
                                    {
                                        var hash = ComputeHash(data);
                                        string? previousHash;
                                        lock (_lock)
                                        {
                                            previousHash = _lastHashSent;
                                        }

                                        var size = data.Data?.Length ?? 0;
                                        if (data.Type == "text" && data.Text != null)
                                        {
                                            size = System.Text.Encoding.UTF8.GetByteCount(data.Text);
                                        }

                                        if (hash != previousHash && size <= maxBytes)
                                        {
                                            await onChange(data);
                                            lock (_lock)
                                            {
                                                if (!token.IsCancellationRequested && _lastHashSent == previousHash)
                                                {
                                                    _lastHashSent = hash;
                                                }
                                            }
                                        }

                                        lastSeq = seq;
                                    }
                                }
                            }
                            catch (OperationCanceledException) when (token.IsCancellationRequested)
                            {
                                break;
                            }
                            catch (Exception loopEx)
                            {
                                _logger.LogTrace(loopEx, "Clipboard monitor iteration error");
                            }
                            await Task.Delay(Math.Max(1, intervalMs), token);
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                    }
                    finally
                    {
                        cancellation.Dispose();
                    }
                });
                _logger.LogInformation("Clipboard monitor started (interval {Interval} ms)", intervalMs);
            }
        }
        public void StopMonitoring()
        {
            lock (_lock)
            {
                try { _cts?.Cancel(); } catch { }
                _cts = null;
                _logger.LogInformation("Clipboard monitor stopped");
            }
        }

        public void Dispose() => StopMonitoring();

        private static string ComputeHash(ClipboardData data)
        {
            using var sha = SHA256.Create();
            if (data.Type == "text" && data.Text != null)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(data.Text);
                return Convert.ToHexString(sha.ComputeHash(bytes));
            }
            else if (data.Type == "image" && data.Data != null)
            {
                return Convert.ToHexString(sha.ComputeHash(data.Data));
            }
            else if (data.Type == "files" && data.FileNames != null)
            {
                var joined = string.Join("|", data.FileNames);
                return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(joined)));
            }
            return string.Empty;
        }

        public void AckApplied(ClipboardData data)
        {
            try
            {
                var h = ComputeHash(data);
                lock (_lock)
                {
                    _lastHashSent = h;
                }
            }
            catch { }
        }
    }
}
