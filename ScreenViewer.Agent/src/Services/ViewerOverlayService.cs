/*
 * Shows a floating overlay while remote viewers are connected and relays its disconnect button as
 * DisconnectRequested. A viewer count of zero or below closes the overlay. Any other count creates
 * the form if needed on a dedicated background STA thread with its own message loop, and marshals
 * each update to that thread with BeginInvoke. The form field is shared between the caller's
 * thread and that UI thread; CloseOverlay clears it on the UI thread, and after Dispose updates
 * are ignored.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Displays a floating overlay when remote viewers are connected.
    /// Runs a WinForms message pump on a dedicated STA thread.
    /// </summary>
    public class ViewerOverlayService : IViewerOverlayService, IDisposable
    {
        private readonly ILogger<ViewerOverlayService> _logger;
        private Thread? _uiThread;
        private ViewerOverlayForm? _form;
        private volatile bool _disposed;

        public event Action? DisconnectRequested;

        public ViewerOverlayService(ILogger<ViewerOverlayService> logger)
        {
            _logger = logger;
        }

        public void UpdateViewers(ViewerSessionUpdate update)
        {
            if (_disposed) return;

            if (update.ViewerCount <= 0)
            {
                // No viewers - close the overlay
                CloseOverlay();
                return;
            }

            EnsureOverlay();

            // Update the overlay content on its thread
            if (_form != null && _form.IsHandleCreated)
            {
                _form.BeginInvoke(new Action(() => _form?.UpdateContent(update)));
            }
            else if (_form != null)
            {
                // Queue until handle is created
                _ = Task.Run(async () =>
                {
                    for (int i = 0; i < 50 && _form != null && !_form.IsDisposed && !_form.IsHandleCreated; i++)
                        await Task.Delay(100);
                    try { _form?.BeginInvoke(new Action(() => _form?.UpdateContent(update))); } catch { }
                });
            }
        }

        private void EnsureOverlay()
        {
            // A live form is reused; a new thread and form are created only when none exists or
            // the previous one was disposed.
            if (_form != null && !_form.IsDisposed) return;

            // Create a STA thread with a WinForms message pump
            var ready = new ManualResetEventSlim(false);
            _uiThread = new Thread(() =>
            {
                try
                {
                    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                    Application.EnableVisualStyles();
                    // Throws once any window exists in the process (an earlier overlay, the GUI
                    // form); the default then stands as set before.
                    try { Application.SetCompatibleTextRenderingDefault(false); } catch (InvalidOperationException) { }

                    _form = new ViewerOverlayForm();
                    _form.DisconnectClicked += () =>
                    {
                        // Runs on the overlay's UI thread, so DisconnectRequested subscribers are
                        // called there too.
                        _logger.LogInformation("[ViewerOverlay] DisconnectClicked fired, raising DisconnectRequested (subscribers={Count})", DisconnectRequested?.GetInvocationList()?.Length ?? 0);
                        try
                        {
                            var diag = Path.Combine(Path.GetTempPath(), "screenviewer-overlay.log");
                            File.AppendAllText(diag, $"{DateTime.Now:HH:mm:ss.fff} DISCONNECT_CLICKED -> DisconnectRequested subscribers={DisconnectRequested?.GetInvocationList()?.Length ?? 0}\n");
                        }
                        catch { }
                        DisconnectRequested?.Invoke();
                    };
                    ready.Set();

                    // Runs the message loop on THIS thread
                    Application.Run(_form);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Viewer overlay UI thread error");
                    ready.Set();
                }
            });

            // WinForms requires STA. A background thread does not keep the process alive when
            // other threads end.
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.IsBackground = true;
            _uiThread.Name = "ViewerOverlay";
            _uiThread.Start();
            // Waits at most five seconds. If _form is still null afterwards, UpdateViewers posts
            // nothing for this update.
            ready.Wait(TimeSpan.FromSeconds(5));
        }

        private void CloseOverlay()
        {
            try
            {
                if (_form != null && !_form.IsDisposed)
                {
                    // Close and clearing happen on the UI thread; closing the form passed to
                    // Application.Run ends its message loop and lets the thread finish. Errors
                    // while posting are swallowed.
                    _form.BeginInvoke(new Action(() =>
                    {
                        _form?.Close();
                        _form = null;
                    }));
                }
            }
            catch { }
        }

        public void Dispose()
        {
            // Set before closing, so updates arriving during shutdown return early instead of
            // recreating the overlay.
            _disposed = true;
            CloseOverlay();
        }
    }
}
