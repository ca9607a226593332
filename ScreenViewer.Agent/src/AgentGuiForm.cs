/*
 * Runs the agent's desktop window and tray icon. The constructor builds the controls and the tray
 * menu and subscribes to the static AgentWorker.StatusChanged event. OnLoad then starts a
 * background task that builds and starts the agent host. Each status event runs on the UI thread,
 * fills the shared _clientId and _sessionPassword fields and turns buttons on or off. Settings and
 * password refresh resolve their services from _agentHost, which stays null until that start-up
 * task has built it. Exit and Dispose both cancel the host, stop it for up to five seconds and
 * dispose it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Utils;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Services;
using ScreenViewer.Agent.Infrastructure;
using AgentStatusEventArgs = ScreenViewer.Agent.Core.Models.AgentStatusEventArgs;

namespace ScreenViewer.Agent;

/// <summary>
/// Agent GUI form - displays connection status and provides Request Support button
/// </summary>
public class AgentGuiForm : Form
{
    /// <summary>
    /// Supplies the company name for titles, the broker and company text, the service/silent start
    /// mode, the AllowGuiAccess visibility gate and the host's service registration.
    /// </summary>
    private readonly EnterpriseConfiguration _config;
    private NotifyIcon? _trayIcon;
    private ContextMenuStrip? _trayMenu;
    private bool _isConnected = false;
    /// <summary>
    /// Null until InitializeAgentServicesAsync builds the host. Until then ShowSettings passes a
    /// null service and RefreshPassword does nothing.
    /// </summary>
    private IHost? _agentHost;
    private CancellationTokenSource? _cancellationTokenSource;
    private Label? _statusLabel;
    private Label? _infoLabel;
    private Button? _supportButton;

    // Client ID and Session Password
    private string _clientId = "";
    /// <summary>
    /// Written by status events and by RefreshPassword. RequestSupport refuses to go on while it is
    /// empty.
    /// </summary>
    private string _sessionPassword = "";
    private TextBox? _clientIdTextBox;
    private TextBox? _passwordTextBox;
    private Button? _copyClientIdButton;
    private Button? _copyPasswordButton;
    private Button? _refreshPasswordButton;

    /// <summary>
    /// Constructor for the Agent GUI Form.
    /// </summary>
    public AgentGuiForm(EnterpriseConfiguration config)
    {
        _config = config;
        InitializeComponent();
        this.Icon = ApplicationIconLoader.GetApplicationIcon();
        InitializeTrayIcon();
        
        // Start minimized when running as service or in silent mode
        bool shouldHideWindow = config.RunAsService || config.SilentDeployment;
        // In service or silent deployment the window starts minimized and leaves the taskbar, so
        // the tray icon is the way back to it.
        this.WindowState = shouldHideWindow ? FormWindowState.Minimized : FormWindowState.Normal;
        this.ShowInTaskbar = !shouldHideWindow;
        
        // Subscribe to agent status changes
        AgentWorker.StatusChanged += OnAgentStatusChanged;
    }

    /// <summary>
    /// Overrides the OnLoad event to initialize agent services.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        
        // Initialize agent services
        _ = Task.Run(InitializeAgentServicesAsync);
    }

    /// <summary>
    /// Initializes the GUI components of the form.
    /// </summary>
    private void InitializeComponent()
    {
        this.Text = $"{_config.CompanyName ?? "ScreenViewer"} Agent";
        this.Size = new Size(420, 420);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;

        // Main panel
        var mainPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20)
        };

        // Title
        var titleLabel = new Label
        {
            Text = $"{_config.CompanyName ?? "ScreenViewer"} Remote Support",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 122, 204),
            AutoSize = false,
            Size = new Size(360, 40),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, 20)
        };

        // Status label
        _statusLabel = new Label
        {
            Text = "Status: Connecting...",
            Font = new Font("Segoe UI", 10),
            AutoSize = false,
            Size = new Size(360, 25),
            Location = new Point(20, 80)
        };

        // Info label
        _infoLabel = new Label
        {
            Text = $"Broker: {_config.BrokerUrl}\nCompany: {_config.CompanyId}",
            Font = new Font("Segoe UI", 9),
            AutoSize = false,
            Size = new Size(380, 50),
            Location = new Point(20, 110)
        };

        // Client ID label
        var clientIdLabel = new Label
        {
            Text = "Client ID:",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(80, 20),
            Location = new Point(20, 170)
        };

        // Client ID textbox
        _clientIdTextBox = new TextBox
        {
            ReadOnly = true,
            Font = new Font("Consolas", 10),
            Size = new Size(200, 25),
            Location = new Point(20, 195),
            BackColor = Color.LightGray
        };

        // Copy Client ID button
        _copyClientIdButton = new Button
        {
            Text = "Copy",
            Size = new Size(60, 25),
            Location = new Point(230, 195),
            FlatStyle = FlatStyle.System
        };
        _copyClientIdButton.Click += (s, e) => CopyToClipboard(_clientIdTextBox?.Text ?? "");

        // Session password label
        var passwordLabel = new Label
        {
            Text = "Session Password:",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(120, 20),
            Location = new Point(20, 230)
        };

        // Session password textbox
        _passwordTextBox = new TextBox
        {
            ReadOnly = true,
            Font = new Font("Consolas", 12, FontStyle.Bold),
            Size = new Size(120, 25),
            Location = new Point(20, 255),
            BackColor = Color.LightGray,
            TextAlign = HorizontalAlignment.Center
        };

        // Copy Password button
        _copyPasswordButton = new Button
        {
            Text = "Copy",
            Size = new Size(60, 25),
            Location = new Point(150, 255),
            FlatStyle = FlatStyle.System
        };
        _copyPasswordButton.Click += (s, e) => CopyToClipboard(_passwordTextBox?.Text ?? "");

        // Refresh password button
        _refreshPasswordButton = new Button
        {
            Text = "New Password",
            Size = new Size(100, 25),
            Location = new Point(220, 255),
            FlatStyle = FlatStyle.System,
            Enabled = false
        };
        _refreshPasswordButton.Click += (s, e) => RefreshPassword();

        // Request Support button
        _supportButton = new Button
        {
            Text = "Request Support",
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Size = new Size(200, 40),
            Location = new Point(110, 300),
            BackColor = Color.FromArgb(0, 122, 204),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Enabled = false
        };
        _supportButton.FlatAppearance.BorderSize = 0;

        // Settings button
        var settingsButton = new Button
        {
            Text = "Settings",
            Size = new Size(80, 30),
            Location = new Point(20, 350),
            FlatStyle = FlatStyle.System
        };

        // Close button
        var closeButton = new Button
        {
            Text = "Hide to Tray",
            Size = new Size(100, 30),
            Location = new Point(300, 350),
            FlatStyle = FlatStyle.System
        };

        mainPanel.Controls.AddRange(new Control[] { 
            titleLabel, 
            _statusLabel, 
            _infoLabel,
            clientIdLabel,
            _clientIdTextBox!,
            _copyClientIdButton!,
            passwordLabel,
            _passwordTextBox!,
            _copyPasswordButton!,
            _refreshPasswordButton!,
            _supportButton,
            settingsButton,
            closeButton
        });
        
        this.Controls.Add(mainPanel);

        // Event handlers
        closeButton.Click += (s, e) => this.Hide();
        settingsButton.Click += (s, e) => ShowSettings();
        _supportButton.Click += (s, e) => RequestSupport();
        
        // Hide to tray when minimized
        this.Resize += (s, e) =>
        {
            if (this.WindowState == FormWindowState.Minimized)
                this.Hide();
        };
    }

    /// <summary>
    /// Initializes the system tray icon and its context menu.
    /// </summary>
    private void InitializeTrayIcon()
    {
        _trayMenu = new ContextMenuStrip();
        // Each menu entry calls the same method as its window button, so the tray and the form
        // behave alike.
        _trayMenu.Items.Add("Show", null, (s, e) => ShowForm());
        _trayMenu.Items.Add("Request Support", null, (s, e) => RequestSupport());
        // ToolStrip turns the text "-" into a separator item rather than a clickable entry.
        _trayMenu.Items.Add("-");
        _trayMenu.Items.Add("Settings", null, (s, e) => ShowSettings());
        _trayMenu.Items.Add("-");
        _trayMenu.Items.Add("Exit", null, (s, e) => ExitApplication());

        _trayIcon = new NotifyIcon
        {
            Icon = ApplicationIconLoader.GetApplicationIcon(),
            Text = $"{_config.CompanyName ?? "ScreenViewer"} Agent",
            ContextMenuStrip = _trayMenu,
            Visible = true
        };

        // Double-clicking the tray icon restores the window, the same as the Show menu entry.
        _trayIcon.DoubleClick += (s, e) => ShowForm();
    }

    /// <summary>
    /// Shows the main form.
    /// </summary>
    private void ShowForm()
    {
        // Show comes first because the Resize handler hides the form when it is minimized.
        // Restoring the state and then Activate brings the window to the front.
        this.Show();
        this.WindowState = FormWindowState.Normal;
        this.Activate();
    }

    /// <summary>
    /// Shows the settings dialog.
    /// </summary>
    private void ShowSettings()
    {
        // Stays null if the host is not built yet or DI resolution throws, and SettingsForm is
        // then opened without a configuration service.
        IAgentConfigurationService? svc = null;
        try
        {
            // Try to obtain service from host if already created
            svc = _agentHost?.Services?.GetService(typeof(IAgentConfigurationService))
                as IAgentConfigurationService;
        }
        catch
        {
            // Ignore DI resolution issues from UI
        }

        // The using declaration disposes the dialog once ShowDialog returns after the modal dialog
        // closes.
        using var settingsForm = new SettingsForm(_config, svc);
        settingsForm.ShowDialog(this);
    }

    /// <summary>
    /// Initiates a support request.
    /// </summary>
    private void RequestSupport()
    {
        try
        {
            // Guards against starting before any status event has delivered a password, for
            // example when the tray menu is used while still connecting.
            if (string.IsNullOrEmpty(_sessionPassword))
            {
                _ = MessageBox.Show(
                    "Session password not available. Please wait for the agent to connect.",
                    "Not Ready",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The user sees the client ID and password and must confirm. Only Yes opens
            // SupportConnectionForm, and No simply returns.
            var result = MessageBox.Show(
                $"This will allow {_config.CompanyName ?? "support staff"} to connect to your computer.\n\n" +
                $"Client ID: {_clientId}\n" +
                $"Session Password: {_sessionPassword}\n\n" +
                $"Click Yes to allow the connection.",
                $"Allow Support Connection?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // Start a support session with the specific password
                using var supportForm = new SupportConnectionForm(_clientId, _sessionPassword, _config);
                supportForm.ShowDialog(this);
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or showing the confirmation or support dialog ends here
            // as an error box instead of leaving the handler.
            _ = MessageBox.Show(
                $"Failed to start support session: {ex.Message}",
                "Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Initializes the agent services and background worker.
    /// </summary>
    private async Task InitializeAgentServicesAsync()
    {
        try
        {
            // StartAsync takes this token, and ExitApplication and Dispose cancel it during
            // shutdown.
            _cancellationTokenSource = new CancellationTokenSource();
            
            // The generic host gets its services from AddScreenViewerAgentServices below, with
            // interactive mode on and automatic updates off.
            var builder = Host.CreateApplicationBuilder();
            
            // Configure logging and services
            builder.Logging.ClearProviders();
            // Only console logging is kept, at Information level and above.
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Information);
            
            // GUI mode: the agent services without automatic updates
            builder.Services.AddScreenViewerAgentServices(_config, interactive: true, enableAutoUpdate: false);
            
            // From here the container exists, so ShowSettings and RefreshPassword can resolve
            // services even while StartAsync is still running.
            _agentHost = builder.Build();
            
            // Start the host
            await _agentHost.StartAsync(_cancellationTokenSource.Token);
            
            // Update UI with connection status
            Invoke(new Action(() =>
            {
                // Invoke runs this on the UI thread because the method itself runs on a
                // thread-pool thread.
                _isConnected = true;
                // Other UI updates will be handled by events
            }));
        }
        catch (Exception ex)
        {
            // Start-up errors are shown through Invoke so the message box belongs to the UI
            // thread.
            Invoke(new Action(() =>
            {
                _ = MessageBox.Show(
                    $"Failed to initialize agent services: {ex.Message}",
                    "Initialization Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }));
        }
    }

    /// <summary>
    /// Handles changes in the agent's status.
    /// </summary>
    private void OnAgentStatusChanged(object? sender, AgentStatusEventArgs e)
    {
        // StatusChanged may be raised off the UI thread. Invoke runs the update on the UI thread
        // and blocks the raising thread until it finishes.
        Invoke(new Action(() =>
        {
            _isConnected = e.IsConnected;
            _clientId = e.ClientId;
            _sessionPassword = e.SessionPassword;

            // Update UI elements
            if (_statusLabel != null)
            {
                // The status text comes straight from the event, for example "Status: Connected".
                _statusLabel.Text = $"Status: {e.Status}";
                // Green while connected; any other status takes the default text colour again.
                _statusLabel.ForeColor = e.IsConnected ? Color.Green : SystemColors.ControlText;
            }
            
            // Update Client ID display
            if (_clientIdTextBox != null)
            {
                // The box shows the display form of the ID, while _clientId keeps the value from
                // the event that goes into the confirmation dialog and the support form.
                _clientIdTextBox.Text = ClientIdHelper.ToDisplayFormat(e.ClientId);
            }
            
            // Update Session Password display
            if (_passwordTextBox != null)
            {
                _passwordTextBox.Text = e.SessionPassword;
            }
            
            // Enable/disable support button based on connection and password availability
            if (_supportButton != null)
            {
                // Both conditions are needed. A connected event with an empty password leaves
                // Request Support disabled.
                _supportButton.Enabled = e.IsConnected && !string.IsNullOrEmpty(e.SessionPassword);
            }
            
            // Enable/disable copy buttons
            if (_copyClientIdButton != null)
            {
                // The copy buttons follow whether their value is empty, whatever the connection
                // state is.
                _copyClientIdButton.Enabled = !string.IsNullOrEmpty(e.ClientId);
            }
            
            if (_copyPasswordButton != null)
            {
                _copyPasswordButton.Enabled = !string.IsNullOrEmpty(e.SessionPassword);
            }
            
            // Enable refresh button when connected
            if (_refreshPasswordButton != null)
            {
                // Refresh depends only on the connection, so it can be enabled while the password
                // is still empty.
                _refreshPasswordButton.Enabled = e.IsConnected;
            }
        }));
    }

    /// <summary>
    /// Copies text to clipboard.
    /// </summary>
    private void CopyToClipboard(string text)
    {
        // Whitespace or empty text, such as the boxes before the first status event, is ignored
        // without feedback.
        if (string.IsNullOrWhiteSpace(text)) return;

        Exception? lastError = null;
        // Up to three attempts. After a failure it sleeps 50, 100 and then 150 ms (50 × (attempt +
        // 1)), so three failures add about 300 ms before the warning.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The WinForms clipboard needs an STA thread. The UI thread uses the clipboard
                // directly, and any other thread hands the work to a short-lived STA thread.
                if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA)
                {
                    Clipboard.SetText(text);
                }
                else
                {
                    // Ensure STA for WinForms clipboard
                    var done = new System.Threading.ManualResetEvent(false);
                    // The helper thread records its error message here because its exception
                    // cannot reach this catch block directly.
                    string? threadError = null;
                    
                    var staThread = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            Clipboard.SetText(text);
                        }
                        catch (Exception tex)
                        {
                            threadError = tex.Message;
                        }
                        finally
                        {
                            // The event is set in finally so the waiting thread is released on
                            // both success and failure.
                            done.Set();
                        }
                    });
                    staThread.SetApartmentState(System.Threading.ApartmentState.STA);
                    staThread.IsBackground = true;
                    staThread.Start();
                    // The calling thread waits at most two seconds for the helper thread to
                    // signal.
                    _ = done.WaitOne(TimeSpan.FromSeconds(2));
                    
                    if (threadError != null)
                    {
                        // The helper's error is rethrown here so the catch below counts it as a
                        // failed attempt and retries.
                        throw new InvalidOperationException(threadError);
                    }
                }

                // Show temporary tooltip or feedback
                ShowCopyFeedback();
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // The backoff grows with each attempt so the clipboard has time to be released by
                // whatever holds it.
                System.Threading.Thread.Sleep(50 * (attempt + 1));
            }
        }

        // If we reach here, all attempts failed
        _ = MessageBox.Show($"Failed to copy to clipboard after retries: {lastError?.Message}",
            "Copy Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Shows temporary copy feedback.
    /// </summary>
    private void ShowCopyFeedback()
    {
        // The label is added to the form itself at the right end of the password row. BringToFront
        // draws it above the docked main panel.
        var feedbackLabel = new Label
        {
            Text = "Copied!",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.Green,
            AutoSize = true,
            Location = new Point(340, 255),
            BackColor = this.BackColor
        };
        
        this.Controls.Add(feedbackLabel);
        feedbackLabel.BringToFront();
        
        // A WinForms timer ticks on the UI thread, so its handler can remove the label directly.
        // Stopping and disposing on the first tick makes it fire once after 2000 ms. Each copy
        // gets its own label and timer.
        var timer = new System.Windows.Forms.Timer { Interval = 2000 };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            timer.Dispose();
            this.Controls.Remove(feedbackLabel);
            feedbackLabel.Dispose();
        };
        timer.Start();
    }

    /// <summary>
    /// Refreshes the session password.
    /// </summary>
    private void RefreshPassword()
    {
        try
        {
            // Generate new password using SessionService
            var sessionService = _agentHost?.Services?.GetService(typeof(ISessionService)) as ISessionService;
            if (sessionService != null)
            {
                var newPassword = sessionService.GenerateNewPassword();
                
                // Update UI
                if (_passwordTextBox != null)
                {
                    // The new password goes into the text box right away, without waiting for a
                    // status event.
                    _passwordTextBox.Text = newPassword.Password;
                }
                
                // Store the new password
                _sessionPassword = newPassword.Password;
                
                // Show feedback
                ShowRefreshFeedback();
            }
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show($"Failed to generate new password: {ex.Message}",
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows temporary refresh feedback.
    /// </summary>
    private void ShowRefreshFeedback()
    {
        var feedbackLabel = new Label
        {
            Text = "New password generated!",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.Blue,
            AutoSize = true,
            Location = new Point(220, 285),
            BackColor = this.BackColor
        };
        
        this.Controls.Add(feedbackLabel);
        feedbackLabel.BringToFront();
        
        // Same one-shot pattern as ShowCopyFeedback, but shown for 3000 ms below the password row.
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            timer.Dispose();
            this.Controls.Remove(feedbackLabel);
            feedbackLabel.Dispose();
        };
        timer.Start();
    }

    /// <summary>
    /// Exits the application.
    /// </summary>
    private void ExitApplication()
    {
        try
        {
            // The host is cancelled first, then stopped for at most five seconds, then disposed.
            // Exceptions from the wait or from disposal are swallowed so the exit still goes
            // ahead.
            _cancellationTokenSource?.Cancel();
            _agentHost?.StopAsync().Wait(TimeSpan.FromSeconds(5));
            _agentHost?.Dispose();
        }
        catch
        {
            // Ignore cleanup errors
        }

        // Disposing the tray icon before Application.Exit removes it from the notification area.
        _trayIcon?.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Overrides the SetVisibleCore method to control form visibility based on configuration.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Respect AllowGuiAccess configuration setting
        base.SetVisibleCore(_config.AllowGuiAccess && value);
    }

    /// <summary>
    /// Overrides the Dispose method to clean up resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The event is static, so unsubscribing is what lets the disposed form be released and
            // stops later events from calling Invoke on it.
            AgentWorker.StatusChanged -= OnAgentStatusChanged;
            
            try
            {
                _cancellationTokenSource?.Cancel();
                // Same shutdown order as ExitApplication, followed by disposal of the token
                // source. Errors are swallowed so base disposal still runs.
                _agentHost?.StopAsync().Wait(TimeSpan.FromSeconds(5));
                _agentHost?.Dispose();
                _cancellationTokenSource?.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
            _trayIcon?.Dispose();
            // The menu is disposed after the icon that refers to it.
            _trayMenu?.Dispose();
        }
        base.Dispose(disposing);
    }
}
