using System;
using System.Drawing;
using System.Windows.Forms;
using ScreenViewer.Shared.Utils;
using EnterpriseConfiguration = ScreenViewer.Agent.Configuration.EnterpriseConfiguration;
using ScreenViewer.Agent.Core.Models;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;

namespace ScreenViewer.Agent;

/// <summary>
/// Attended support request: shows the Client ID and session password the user reads to the
/// technician, and follows the connection state reported by AgentWorker until closed.
/// </summary>
public class SupportConnectionForm : Form
{
    private readonly TextBox _clientIdTextBox;
    private readonly TextBox _passwordTextBox;
    private readonly Label _statusLabel;

    public SupportConnectionForm(string clientId, string sessionPassword, EnterpriseConfiguration config)
    {
        var companyName = string.IsNullOrWhiteSpace(config.CompanyName) ? "ScreenViewer" : config.CompanyName;

        this.Text = $"{companyName} Support";
        this.Size = new Size(400, 300);
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Icon = ApplicationIconLoader.GetApplicationIcon();

        var instructionLabel = new Label
        {
            Text = $"Give these details to the {companyName} technician so they can connect to this computer.",
            Font = new Font("Segoe UI", 9),
            AutoSize = false,
            Size = new Size(350, 40),
            Location = new Point(20, 15)
        };

        var clientIdLabel = new Label
        {
            Text = "Client ID:",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(150, 20),
            Location = new Point(20, 60)
        };

        _clientIdTextBox = new TextBox
        {
            ReadOnly = true,
            Text = ClientIdHelper.ToDisplayFormat(clientId),
            Font = new Font("Consolas", 14, FontStyle.Bold),
            Size = new Size(200, 30),
            Location = new Point(20, 82),
            TextAlign = HorizontalAlignment.Center
        };

        var passwordLabel = new Label
        {
            Text = "Session Password:",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(150, 20),
            Location = new Point(20, 120)
        };

        _passwordTextBox = new TextBox
        {
            ReadOnly = true,
            Text = sessionPassword,
            Font = new Font("Consolas", 14, FontStyle.Bold),
            Size = new Size(200, 30),
            Location = new Point(20, 142),
            TextAlign = HorizontalAlignment.Center
        };

        _statusLabel = new Label
        {
            Text = "Status: Waiting for the technician to connect...",
            Font = new Font("Segoe UI", 9),
            AutoSize = false,
            Size = new Size(350, 40),
            Location = new Point(20, 185)
        };

        var closeButton = new Button
        {
            Text = "Close",
            Size = new Size(90, 30),
            Location = new Point(280, 220),
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK
        };

        this.Controls.AddRange(new Control[]
        {
            instructionLabel, clientIdLabel, _clientIdTextBox, passwordLabel, _passwordTextBox,
            _statusLabel, closeButton
        });
        this.AcceptButton = closeButton;
        this.CancelButton = closeButton;

        AgentWorker.StatusChanged += OnAgentStatusChanged;
    }

    private void OnAgentStatusChanged(object? sender, AgentStatusEventArgs e)
    {
        // Events arrive on the worker's thread; a form that is closing ignores them.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() => ShowStatus(e)));
        }
        catch (InvalidOperationException)
        {
            // The handle went away between the check and the call; the form is closing.
        }
    }

    private void ShowStatus(AgentStatusEventArgs e)
    {
        if (IsDisposed) return;
        _statusLabel.Text = !string.IsNullOrEmpty(e.ViewerEmail)
            ? $"Status: {e.Status} ({e.ViewerEmail})"
            : $"Status: {e.Status}";
        _statusLabel.ForeColor = e.IsConnected ? Color.Green : SystemColors.ControlText;

        // A new password replaces the one shown, since the old one no longer admits anyone.
        if (!string.IsNullOrEmpty(e.SessionPassword))
            _passwordTextBox.Text = e.SessionPassword;
        if (!string.IsNullOrEmpty(e.ClientId))
            _clientIdTextBox.Text = ClientIdHelper.ToDisplayFormat(e.ClientId);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            AgentWorker.StatusChanged -= OnAgentStatusChanged;
        }
        base.Dispose(disposing);
    }
}
