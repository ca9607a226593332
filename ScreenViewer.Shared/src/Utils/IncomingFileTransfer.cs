/*
 * Receives one file as an ordered chunk stream into a hidden staging file beside the destination,
 * then renames it into place. The factories fix the destination and whether an existing file may
 * be replaced. Append enforces contiguous indexes, the declared size and a single last chunk, and
 * recognizes an exact resend of the previous chunk. Complete flushes and moves the staging file,
 * picking a numbered name when replacement is not allowed. An optional idle timer disposes the
 * transfer after a quiet period and reports it through a callback, and all state changes happen
 * under one lock.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Shared.Utils;

/// <summary>
/// Writes untrusted remote file bytes only after validating the declared name,
/// size, and chunk sequence. Every abort removes its private staging file.
/// </summary>
public sealed class IncomingFileTransfer : IDisposable
{
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(2);

    private readonly string _stagingPath;
    private readonly object _gate = new();
    private readonly bool _overwrite;
    private FileStream? _stream;
    /// <summary>
    /// -1 means no chunk has been accepted yet, so the first chunk must carry index 0.
    /// </summary>
    private int _lastIndex = -1;
    private long _received;
    /// <summary>
    /// The hash and last flag of the previous accepted chunk, kept so a resend of that same chunk
    /// can be recognized.
    /// </summary>
    private byte[]? _lastDigest;
    private bool _lastFlag;
    private bool _completed;
    private bool _aborted;
    private ITimer? _idleTimer;
    private TimeProvider? _idleClock;
    private TimeSpan _idleTimeout;
    /// <summary>
    /// Idle-clock timestamp of the latest accepted chunk, or of the timer start.
    /// </summary>
    private long _lastActivity;
    private Action<Exception>? _onIdleTimeout;

    public string SavePath { get; private set; }
    public long ExpectedBytes { get; }
    public long ReceivedBytes { get { lock (_gate) return _received; } }
    public bool IsCompleted { get { lock (_gate) return _completed; } }

    private IncomingFileTransfer(string path, long expectedBytes, bool overwrite)
    {
        if (expectedBytes < 0) throw new InvalidDataException("The file size cannot be negative.");
        SavePath = Path.GetFullPath(path);
        ValidateFileName(Path.GetFileName(SavePath));
        ExpectedBytes = expectedBytes;
        _overwrite = overwrite;
        // The staging file sits in the destination folder, which keeps the final move within one
        // directory; CreateNew fails instead of opening an existing file.
        _stagingPath = Path.Combine(Path.GetDirectoryName(SavePath)!,
            $".sv-transfer-{Guid.NewGuid():N}.part");
        _stream = new FileStream(_stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    }

    public static IncomingFileTransfer InFolder(string folder, string fileName, long expectedBytes)
    {
        ValidateFileName(fileName);
        // Folder destinations pass overwrite false, so Complete picks a numbered name instead of
        // replacing an existing file.
        return new IncomingFileTransfer(Path.Combine(folder, fileName), expectedBytes, false);
    }

    /// <summary>
    /// A directly chosen path replaces any existing file on Complete; its file name is still
    /// validated by the constructor.
    /// </summary>
    public static IncomingFileTransfer AtChosenPath(string path, long expectedBytes) =>
        new(path, expectedBytes, true);

    public void StartIdleTimeout(Action<Exception> onTimeout, TimeProvider? clock = null,
        TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(onTimeout);
        var delay = timeout ?? DefaultIdleTimeout;
        if (delay <= TimeSpan.Zero || delay > TimeSpan.FromDays(1))
            throw new ArgumentOutOfRangeException(nameof(timeout));

        lock (_gate)
        {
            if (_completed || _aborted) return;
            if (_idleClock is not null)
                throw new InvalidOperationException("Transfer timeout is already active.");
            _idleClock = clock ?? TimeProvider.System;
            _idleTimeout = delay;
            _lastActivity = _idleClock.GetTimestamp();
            _onIdleTimeout = onTimeout;
            // The timer fires once; CheckIdleTimeout re-arms it for the remaining time, so Append
            // only needs to update _lastActivity.
            _idleTimer = _idleClock.CreateTimer(_ => CheckIdleTimeout(), null,
                Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _idleTimer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void CheckIdleTimeout()
    {
        Action<Exception>? callback;
        Exception? disposeError = null;
        lock (_gate)
        {
            if (_completed || _aborted || _idleClock is null) return;
            // Example: with a 2-minute timeout and the last chunk 90 seconds ago, the timer is
            // moved 30 seconds ahead instead of timing out.
            var elapsed = _idleClock.GetElapsedTime(_lastActivity);
            var remaining = _idleTimeout - elapsed;
            if (remaining > TimeSpan.Zero)
            {
                _idleTimer?.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }
            callback = _onIdleTimeout;
            // Dispose re-enters the same lock, deletes the staging file and clears the callback,
            // which is why the callback was copied first.
            try { Dispose(); }
            catch (Exception ex) { disposeError = ex; }
        }
        // The callback runs outside the lock so other threads are not held up by it, and its
        // failure is traced instead of thrown on the timer thread.
        try
        {
            callback?.Invoke(new TimeoutException(
                "The file transfer timed out because no new data was received. Please retry the transfer.",
                disposeError));
        }
        catch (Exception ex)
        {
            Trace.TraceError("File transfer timeout notification failed: {0}", ex);
        }
    }

    public static void ValidateFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == ".." ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            fileName.IndexOfAny(['/', '\\', ':']) >= 0 || fileName.EndsWith('.') ||
            fileName.EndsWith(' '))
        {
            throw new InvalidDataException("The transfer must supply a file name, not a path or device name.");
        }
        // The stem is the text before the first dot with trailing spaces removed, so names like
        // nul.txt or "Com1 .log" count as device names.
        var stem = fileName.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        // Four-character stems COM or LPT followed by a digit 1-9 or a superscript one to three
        // are also refused.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) &&
             "123456789¹²³".Contains(stem[3])))
        {
            throw new InvalidDataException("Windows device names cannot be used as transfer file names.");
        }
    }

    /// <returns><c>false</c> only for a duplicate chunk retried by the sender.</returns>
    public bool Append(FileTransferChunk chunk)
    {
        lock (_gate)
        {
            if (_completed || _aborted) return false;
            var data = chunk.Data ?? throw new InvalidDataException("The file chunk has no data.");
            var digest = SHA256.HashData(data);
            // A resend matches only if index, last flag and content hash all equal the previous
            // chunk; it returns false without writing or counting bytes.
            if (_lastIndex >= 0 && chunk.ChunkIndex == _lastIndex && chunk.IsLast == _lastFlag &&
                _lastDigest is not null && CryptographicOperations.FixedTimeEquals(digest, _lastDigest))
            {
                return false;
            }
            // Indexes must run contiguously from 0, and nothing is accepted after the last chunk;
            // with _lastIndex 4 only index 5 passes, and the long addition avoids overflow at
            // int.MaxValue.
            if (chunk.ChunkIndex != _lastIndex + 1L || _lastFlag)
                throw new InvalidDataException($"Unexpected file chunk {chunk.ChunkIndex}; expected {_lastIndex + 1L}.");
            // Comparing against the remaining allowance instead of adding avoids overflow; with
            // 100 bytes expected and 80 received, a 30-byte chunk throws.
            if (data.Length > ExpectedBytes - _received)
                throw new InvalidDataException("The transfer exceeds its declared file size.");
            if (chunk.IsLast && _received + data.Length != ExpectedBytes)
                throw new InvalidDataException($"The last chunk is incomplete ({_received + data.Length}/{ExpectedBytes} bytes).");
            // A zero-length chunk is allowed only as the sole, last chunk of an empty file.
            if (data.Length == 0 && (!chunk.IsLast || ExpectedBytes != 0))
                throw new InvalidDataException("An empty chunk cannot advance the transfer.");

            _stream!.Write(data);
            _received += data.Length;
            _lastIndex = chunk.ChunkIndex;
            _lastDigest = digest;
            _lastFlag = chunk.IsLast;
            if (_idleClock is not null) _lastActivity = _idleClock.GetTimestamp();
            return true;
        }
    }

    public bool Complete()
    {
        lock (_gate)
        {
            if (_completed || _aborted) return false;
            // Both the byte counter and the stream length must equal the declared size.
            if (_received != ExpectedBytes || _stream!.Length != ExpectedBytes)
                throw new InvalidDataException($"The file is incomplete ({_received}/{ExpectedBytes} bytes).");
            // Data is forced to disk and the handle released before the move.
            _stream.Flush(flushToDisk: true);
            _stream.Dispose();
            _stream = null;
            var requested = SavePath;
            // Without overwrite, a taken name is retried as report (1).pdf, report (2).pdf and so
            // on, each built from the original request; after 10000 retries or any other
            // IOException, the exception propagates with _completed still false.
            for (var attempt = 0; ; attempt++)
            {
                try { File.Move(_stagingPath, SavePath, _overwrite); break; }
                catch (IOException) when (!_overwrite && attempt < 10000 &&
                    (File.Exists(SavePath) || Directory.Exists(SavePath)))
                {
                    SavePath = Path.Combine(Path.GetDirectoryName(requested)!,
                        $"{Path.GetFileNameWithoutExtension(requested)} ({attempt + 1}){Path.GetExtension(requested)}");
                }
            }
            _completed = true;
            StopIdleTimer();
            return true;
        }
    }

    /// <summary>
    /// After Complete this only stops the timer and keeps the delivered file; otherwise it marks
    /// the transfer aborted and deletes the staging file even if closing the stream throws.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            StopIdleTimer();
            if (_completed) return;
            _aborted = true;
            try { _stream?.Dispose(); }
            finally { _stream = null; File.Delete(_stagingPath); }
        }
    }

    /// <summary>
    /// Called under the lock from Complete, Dispose and timeout handling; clearing the callback
    /// drops the reference to it along with the timer.
    /// </summary>
    private void StopIdleTimer()
    {
        _idleTimer?.Dispose();
        _idleTimer = null;
        _onIdleTimeout = null;
    }
}
