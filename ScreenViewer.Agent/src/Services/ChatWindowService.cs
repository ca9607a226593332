/*
 * Runs a WinForms chat window on a dedicated STA thread, shows incoming chat messages in it and
 * sends typed text through a broker connection service taken from the service provider. Show and
 * AppendIncoming never touch controls directly. PostToUi starts the UI thread on first use, waits
 * up to three seconds for the form, and then either marshals the action with BeginInvoke or queues
 * it until the form's handle is created or the form is shown. Closing the form clears that queue,
 * resets the ready signal and ends the message loop, so the next post builds a new thread and
 * form.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

public class ChatWindowService : IChatWindowService
{
    /// <summary>
    /// Resolved only when a message is sent; a missing broker registration is reported to the user
    /// rather than failing construction.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<ChatWindowService> _logger;
    /// <summary>
    /// Assigned on the UI thread and set back to null by FormClosed; other threads read it to
    /// decide whether BeginInvoke is possible yet.
    /// </summary>
    private Form? _form;
    private FlowLayoutPanel? _messagesPanel;
    private TextBox? _input;
    private Button? _sendBtn;
    /// <summary>
    /// Runs Application.Run for the current form; a null or finished thread makes the next post
    /// start a new one.
    /// </summary>
    private Thread? _uiThread;
    private readonly object _uiThreadLock = new();
    /// <summary>
    /// Signaled right after the form object is built, before Application.Run creates its handle;
    /// reset when a new thread starts and when the form closes.
    /// </summary>
    private readonly ManualResetEventSlim _formReady = new(false);
    /// <summary>
    /// Holds actions that could not be BeginInvoked because the form had no handle;
    /// FlushPendingUiActions drains it into the UI thread and ClearPendingUiActions discards it.
    /// </summary>
    private readonly ConcurrentQueue<Action> _pendingUiActions = new();

    public ChatWindowService(IServiceProvider services, ILogger<ChatWindowService> logger)
    {
        _services = services;
        _logger = logger;
        // The close attempt at process exit swallows any exception so shutdown carries on
        // regardless.
        AppDomain.CurrentDomain.ProcessExit += (_, __) =>
        {
            try { _form?.Close(); } catch { }
        };
    }

    public void Show()
    {
        // Without an interactive desktop, such as when running as a Windows service, nothing is
        // posted and no UI thread is ever started.
        if (!Environment.UserInteractive) return;
        PostToUi(() =>
        {
            // The form may have closed between posting and running, in which case there is nothing
            // to show.
            if (_form == null) return;
            // Restored from minimized first so that Show and Activate actually bring a visible
            // window to the front.
            if (_form.WindowState == FormWindowState.Minimized)
                _form.WindowState = FormWindowState.Normal;
            _form.Show();
            _form.Activate();
        });
    }

    /// <summary>
    /// Adds the message as a left-hand bubble labelled with the sender's name and then raises the
    /// window; a null message text becomes empty, which BuildBubble displays as "(empty)".
    /// </summary>
    public void AppendIncoming(ChatMessage message)
    {
        try
        {
            if (!Environment.UserInteractive) return;
            PostToUi(() =>
            {
                if (_messagesPanel == null) return;
                AddMessageBubble(message.Message ?? string.Empty, message.Timestamp, isYou: false, senderName: message.SenderName);
                if (_form != null)
                {
                    if (_form.WindowState == FormWindowState.Minimized)
                        _form.WindowState = FormWindowState.Normal;
                    _form.Show();
                    _form.Activate();
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AppendIncoming failed");
        }
    }

    public void Close()
    {
        try
        {
            // With no live UI thread there is no form to close, so leftover queued actions and the
            // ready flag are cleared to let a later start begin from a clean state.
            if (_uiThread == null || !_uiThread.IsAlive)
            {
                ClearPendingUiActions();
                _formReady.Reset();
                return;
            }

            // The close runs on the UI thread; the FormClosed handler installed in EnsureUiThread
            // then does the cleanup and ends the thread.
            SafeBeginInvoke(() =>
            {
                try { _form?.Close(); } catch { }
            });
        }
        catch { }
    }

    private void EnsureUiThread()
    {
        // Show (tray thread) and AppendIncoming (network thread) may both get here first; one
        // of them starts the thread and the other finds it alive.
        lock (_uiThreadLock)
        {
            if (_uiThread != null && _uiThread.IsAlive) return;
            // Reset before the new thread starts so waiters cannot see a signal left over from a
            // previous form.
            _formReady.Reset();
            _uiThread = new Thread(() =>
            {
                try
                {
                    Application.EnableVisualStyles();
                    // Throws once any window exists in the process (an earlier chat form, the GUI
                    // form); the default then stands as set before.
                    try { Application.SetCompatibleTextRenderingDefault(false); } catch (InvalidOperationException) { }
                    _form = BuildForm();
                    // Both events flush the queue, so actions queued while the form had no handle
                    // run once BeginInvoke can accept them.
                    _form.HandleCreated += (_, __) => FlushPendingUiActions();
                    _form.Shown += (_, __) => FlushPendingUiActions();
                    // Undoes all per-form state and exits this thread's message loop, which lets
                    // the thread finish so IsAlive turns false for the next EnsureUiThread call.
                    _form.FormClosed += (_, __) =>
                    {
                        _form = null;
                        _formReady.Reset();
                        ClearPendingUiActions();
                        Application.ExitThread();
                    };
                    // Set before the handle exists, so posts made right after this can still find
                    // no handle and land in the queue until HandleCreated flushes it.
                    _formReady.Set();
                    Application.Run(_form);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Chat UI thread crashed");
                }
            })
            {
                // A background thread does not keep the process alive after the other threads end.
                IsBackground = true,
                Name = "ChatUI",
                Priority = ThreadPriority.Normal
            };
            // WinForms controls need a single-threaded apartment, and the apartment must be chosen
            // before Start.
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
            // wait briefly for form creation to avoid race where Show runs before form exists
            _formReady.Wait(TimeSpan.FromSeconds(3));
        }
    }

    private void PostToUi(Action action)
    {
        try
        {
            EnsureUiThread();
            // If the form was still not ready after EnsureUiThread's wait, a pool thread waits up
            // to another three seconds and then posts or queues the action, so the caller is not
            // blocked a second time.
            if (!_formReady.IsSet)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    _formReady.Wait(TimeSpan.FromSeconds(3));
                    SafeBeginInvoke(action);
                });
                return;
            }
            SafeBeginInvoke(action);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PostToUi failed");
        }
    }

    private void SafeBeginInvoke(Action action)
    {
        // BeginInvoke needs a window handle; until one exists the action waits in the queue.
        if (_form != null && _form.IsHandleCreated)
        {
            try
            {
                _form.BeginInvoke(action);
            }
            catch
            {
                // BeginInvoke can throw while the handle is being torn down; the action is kept in
                // the queue instead of being lost.
                _pendingUiActions.Enqueue(action);
            }
        }
        else
        {
            _pendingUiActions.Enqueue(action);
        }
    }

    private void FlushPendingUiActions()
    {
        try
        {
            // Runs on the UI thread from HandleCreated or Shown; each action is re-posted so it
            // runs after the current event, and an action that fails to post is dropped.
            if (_form == null || !_form.IsHandleCreated) return;
            while (_pendingUiActions.TryDequeue(out var action))
            {
                try { _form.BeginInvoke(action); }
                catch { }
            }
        }
        catch { }
    }

    private void ClearPendingUiActions()
    {
        // Drains the queue without running anything.
        while (_pendingUiActions.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Runs on the UI thread and, as a side effect, assigns _messagesPanel, _input and _sendBtn,
    /// which the message and send methods depend on.
    /// </summary>
    private Form BuildForm()
    {
        var form = new Form
        {
            Text = "Chat",
            Size = new Size(460, 360),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = true,
            MinimizeBox = true,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular)
        };

        _messagesPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(10),
            BackColor = Color.White
        };

        // Rows are re-sized whenever the panel's width changes so bubbles follow window resizes.
        _messagesPanel.SizeChanged += (s, e) => AdjustMessageRowWidths();
        // This also fires for rows added by AddMessageBubble, which itself adjusts widths and
        // scrolls as well.
        _messagesPanel.ControlAdded += (s, e) =>
        {
            AdjustMessageRowWidths();
            BeginInvokeScrollBottom();
        };

        _input = new TextBox
        {
            PlaceholderText = "Type a message",
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 60,
            WordWrap = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            BackColor = Color.White,
            Padding = new Padding(8)
        };

        _sendBtn = new Button
        {
            Text = "Send",
            Height = 60,
            Width = 90,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(33, 150, 243),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        _sendBtn.FlatAppearance.BorderSize = 0;

        // Enter alone sends; Shift+Enter and Ctrl+Enter fall through so the multiline box inserts
        // a line break, and SuppressKeyPress keeps the sending Enter out of the text.
        _input.KeyDown += async (s, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift && !e.Control)
            {
                e.SuppressKeyPress = true;
                await SendCurrentInputAsync();
            }
        };

        _sendBtn.Click += async (s, e) => await SendCurrentInputAsync();

        // Bottom area: place input and send in a compact row
        var bottom = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            ColumnCount = 2,
            Padding = new Padding(10, 10, 10, 10),
            Height = 80,
            AutoSize = false,
            BackColor = Color.White
        };
        // The input takes all spare width while the second column sizes itself to the send button.
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _input.Dock = DockStyle.Fill;
        _sendBtn.Dock = DockStyle.Fill;

        bottom.Controls.Add(_input, 0, 0);
        bottom.Controls.Add(_sendBtn, 1, 0);

        // The fill panel is added before the bottom-docked panel so the bottom strip is laid out
        // first and the fill takes what remains.
        form.Controls.Add(_messagesPanel);
        form.Controls.Add(bottom);

        // Bottom padding equals the input area's height plus 10, so with the 80-pixel bottom panel
        // the last message keeps 90 pixels of clearance.
        _messagesPanel.Padding = new Padding(_messagesPanel.Padding.Left, _messagesPanel.Padding.Top, _messagesPanel.Padding.Right, bottom.Height + 10);
        bottom.SizeChanged += (s, e) =>
        {
            _messagesPanel.Padding = new Padding(_messagesPanel.Padding.Left, _messagesPanel.Padding.Top, _messagesPanel.Padding.Right, bottom.Height + 10);
            AdjustMessageRowWidths();
        };

        return form;
    }

    private async Task SendCurrentInputAsync()
    {
        try
        {
            // Trimming makes whitespace-only input empty, so it is never sent.
            var text = _input?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // A send still in flight (the button is disabled) is not repeated by a second Enter.
            if (_sendBtn is { Enabled: false }) return;

            var broker = _services.GetService<IBrokerConnectionService>();
            if (broker == null)
            {
                AddMessageBubble("Message was not sent. Broker connection is unavailable.", DateTime.Now, isYou: false, senderName: "System");
                return;
            }

            // Disabled while awaiting the send so a second click or Enter cannot send the same text
            // twice; the finally block always re-enables it.
            if (_sendBtn != null)
                _sendBtn.Enabled = false;

            // The outgoing message carries a UTC timestamp, while the local bubble shows local
            // time.
            var sent = await broker.SendChatMessage(new ChatMessage
            {
                From = "agent",
                Message = text,
                Timestamp = DateTime.UtcNow
            });
            // The input is cleared only on success; after a failure the text stays in place so the
            // user can retry.
            if (sent)
            {
                AddMessageBubble(text, DateTime.Now, isYou: true);
                if (_input != null) _input.Text = string.Empty;
            }
            else
            {
                AddMessageBubble("Message was not sent. Check the broker connection and try again.", DateTime.Now, isYou: false, senderName: "System");
            }
        }
        catch (Exception ex) 
        { 
            _logger.LogWarning(ex, "Failed to send chat message from agent UI");
            // The exception text is shown to the user as a System bubble as well as being logged.
            AddMessageBubble($"Message was not sent: {ex.Message}", DateTime.Now, isYou: false, senderName: "System");
        }
        finally
        {
            if (_sendBtn != null)
                _sendBtn.Enabled = true;
            // Focus returns to the input whether or not the send worked.
            _input?.Focus();
        }
    }

    /// <summary>
    /// Must run on the UI thread: the send path calls it from control events, and AppendIncoming
    /// reaches it through PostToUi.
    /// </summary>
    private void AddMessageBubble(string text, DateTime timestamp, bool isYou, string? senderName = null)
    {
        if (_messagesPanel == null) return;

        var row = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Margin = new Padding(0, 6, 0, 6),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Width = CalculateRowWidth(),
            BackColor = Color.Transparent
        };
        // The percent column absorbs spare width and the auto-size column fits its content, so
        // placing the bubble in one column or the other sets its side.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var bubble = BuildBubble(text, timestamp, isYou, senderName);

        if (isYou)
        {
            // push bubble to the right: spacer in first column, bubble in second
            bubble.Dock = DockStyle.Right;
            // A 1x1 panel fills the empty column so the table keeps both cells.
            row.Controls.Add(new Panel { Width = 1, Height = 1 }, 0, 0); // spacer col
            row.Controls.Add(bubble, 1, 0);
        }
        else
        {
            // incoming on left
            bubble.Dock = DockStyle.Left;
            row.Controls.Add(bubble, 0, 0);
            row.Controls.Add(new Panel { Width = 1, Height = 1 }, 1, 0);
        }

        _messagesPanel.Controls.Add(row);
        AdjustMessageRowWidths();
        BeginInvokeScrollBottom();
    }

    private Control BuildBubble(string text, DateTime timestamp, bool isYou, string? senderName = null)
    {
        // Allow generous wrap width but keep it bounded by the viewport
        var rowWidth = CalculateRowWidth();
        // With a 400-pixel row the bubble may grow to 280; with a 300-pixel row, 180 is raised to
        // the 240 floor, even if that exceeds the row.
        var bubbleMaxWidth = Math.Max(240, rowWidth - 120);

        // Bubble is a panel sized to content, colored based on sender
        var bubble = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = isYou ? Color.FromArgb(209, 234, 255) : Color.FromArgb(238, 242, 246),
            Padding = new Padding(8, 8, 8, 8),
            Margin = isYou ? new Padding(8, 0, 0, 0) : new Padding(0, 0, 8, 0),
            MaximumSize = new Size(bubbleMaxWidth, 0),
            ColumnCount = 1
        };
        bubble.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        bubble.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
        // Uses 24-hour time; the sender name is prefixed only for incoming bubbles that have one.
        var stampText = timestamp.ToString("HH:mm");
        if (!isYou && !string.IsNullOrWhiteSpace(senderName))
        {
            stampText = $"{senderName}  {stampText}";
        }
        
        // Add timestamp label
        var timeLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(102, 102, 102),
            Font = new Font("Segoe UI", 8F, FontStyle.Regular),
            Text = stampText,
            Margin = new Padding(0, 0, 0, 4),
            Dock = DockStyle.Top,
            BackColor = Color.Transparent
        };
        
        // Add message text as a resizing TextBox to guarantee wrapping
        var msg = new TextBox
        {
            Name = "MessageText",
            AutoSize = false,
            Multiline = true,
            ReadOnly = true,
            ShortcutsEnabled = true,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.None,
            HideSelection = false,
            Width = bubbleMaxWidth - 20,
            MaximumSize = new Size(bubbleMaxWidth - 20, 0),
            Text = string.IsNullOrWhiteSpace(text) ? "(empty)" : text,
            Dock = DockStyle.Top,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            BackColor = bubble.BackColor,
            ForeColor = Color.Black
        };
        // The text box width is fixed, so its height is re-measured whenever its size changes;
        // ResizeMessageText assigns only a differing height, which keeps this from looping.
        msg.SizeChanged += (s, e) => ResizeMessageText(msg);
        ResizeMessageText(msg);

        // Add to panel: timestamp first, then message
        bubble.Controls.Add(timeLabel, 0, 0);
        bubble.Controls.Add(msg, 0, 1);
        // Both rows auto-size so the bubble's height follows the label and the measured text.
        bubble.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bubble.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        
        // Round corners lightly
        EventHandler applyRoundedRegion = (s, e) =>
        {
            try
            {
                using var gp = new System.Drawing.Drawing2D.GraphicsPath();
                var radius = 8;
                // The rectangle is one pixel smaller than the bubble and at least 1x1, so a
                // not-yet-laid-out bubble still yields a valid path.
                var r = new Rectangle(0, 0, Math.Max(1, bubble.Width - 1), Math.Max(1, bubble.Height - 1));
                gp.AddArc(r.X, r.Y, radius, radius, 180, 90);
                gp.AddArc(r.Right - radius, r.Y, radius, radius, 270, 90);
                gp.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
                gp.AddArc(r.X, r.Bottom - radius, radius, radius, 90, 90);
                gp.CloseAllFigures();
                // A new Region is built on every resize, so the previous one is disposed after it
                // has been replaced.
                var region = bubble.Region;
                bubble.Region = new Region(gp);
                region?.Dispose();
            }
            catch { }
        };
        bubble.Resize += applyRoundedRegion;
        // Initialize region at creation
        bubble.HandleCreated += applyRoundedRegion;

        return bubble;
    }

    private int CalculateRowWidth()
    {
        if (_messagesPanel == null) return 300;
        // Example: a 440-pixel client width with 10-pixel padding on each side leaves 420, and a
        // visible 17-pixel scrollbar brings it to 403; the result never drops below 120.
        var availableWidth = _messagesPanel.ClientSize.Width - _messagesPanel.Padding.Horizontal;
        var scrollbarWidth = SystemInformation.VerticalScrollBarWidth;
        var safeWidth = availableWidth - (_messagesPanel.VerticalScroll.Visible ? scrollbarWidth : 0);
        return Math.Max(120, safeWidth);
    }

    /// <summary>
    /// The target height is the measured wrapped height plus 4, and at least one font line plus 4;
    /// with a 15-pixel font and single-line text, the height becomes 19.
    /// </summary>
    private static void ResizeMessageText(TextBox message)
    {
        // Measure with TextRenderer using current width and keep just enough space for complex scripts.
        var measured = TextRenderer.MeasureText(
            message.Text + " ",
            message.Font,
            new Size(Math.Max(1, message.ClientSize.Width), int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
        var target = Math.Max(message.Font.Height + 4, measured.Height + 4);
        if (message.Height != target)
        {
            message.Height = target;
        }
    }

    private void AdjustMessageRowWidths()
    {
        if (_messagesPanel == null) return;
        var rowWidth = CalculateRowWidth();
        // Only TableLayoutPanel children, the message rows, are resized; other controls are left
        // alone.
        foreach (Control ctrl in _messagesPanel.Controls)
        {
            if (ctrl is TableLayoutPanel row)
            {
                row.Width = rowWidth;
                // Rows never shrink below 60 pixels high here, even when their bubble is shorter.
                row.Height = Math.Max(60, row.Height);
                row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            }
        }
        // Repaints at once so the new widths are visible without waiting for a later paint.
        _messagesPanel.Refresh();
    }

    private void BeginInvokeScrollBottom()
    {
        if (_messagesPanel == null) return;
        try 
        { 
            // Deferred with BeginInvoke so scrolling happens after the new row's layout has run
            // and the scroll maximum includes it.
            _messagesPanel.BeginInvoke(new Action(() => 
            { 
                try { 
                    if (_messagesPanel.VerticalScroll.Visible) 
                        _messagesPanel.VerticalScroll.Value = _messagesPanel.VerticalScroll.Maximum; 
                    
                    // Also ensure last control is visible
                    if (_messagesPanel.Controls.Count > 0) 
                    { 
                        var last = _messagesPanel.Controls[_messagesPanel.Controls.Count - 1]; 
                        _messagesPanel.ScrollControlIntoView(last); 
                    } 
                } 
                catch { 
                    // Ignore any errors during scroll - it's non-critical UI animation
                } 
            })); 
        } 
        catch { 
            // Ignore invocation errors
        }
    }
}
