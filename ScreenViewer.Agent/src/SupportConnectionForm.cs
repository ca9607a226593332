using System;
using System.Drawing;
using System.Windows.Forms;
using ScreenViewer.Shared.Utils;
using EnterpriseConfiguration = ScreenViewer.Agent.Configuration.EnterpriseConfiguration;
using ScreenViewer.Agent.Infrastructure;

namespace ScreenViewer.Agent;

/// <summary>
/// Attended support request: shows the Client ID and session password the user reads to the
/// technician.
/// </summary>
public class SupportConnectionForm : Form
{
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

        var clientIdTextBox = new TextBox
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

        var passwordTextBox = new TextBox
        {
            ReadOnly = true,
            Text = sessionPassword,
            Font = new Font("Consolas", 14, FontStyle.Bold),
            Size = new Size(200, 30),
            Location = new Point(20, 142),
            TextAlign = HorizontalAlignment.Center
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
            instructionLabel, clientIdLabel, clientIdTextBox, passwordLabel, passwordTextBox, closeButton
        });
        this.AcceptButton = closeButton;
        this.CancelButton = closeButton;
    }
}
