using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Services;

namespace ScreenViewer.Agent;

/// <summary>
/// Settings dialog: edits the settings the per-user file may set and saves them to the user
/// configuration, and to the agent configuration service when the agent host is running.
/// </summary>
public class SettingsForm : Form
{
    private readonly EnterpriseConfiguration _config;
    private readonly IAgentConfigurationService? _configService;

    private readonly TextBox _brokerUrlTextBox = new();
    private readonly TextBox _companyIdTextBox = new();
    private readonly TextBox _companyNameTextBox = new();
    private readonly TextBox _deploymentKeyTextBox = new() { UseSystemPasswordChar = true };
    private readonly NumericUpDown _targetFpsUpDown = new() { Minimum = 5, Maximum = 60 };
    private readonly CheckBox _autoUpdateCheckBox = new() { Text = "Install updates automatically", AutoSize = true };
    private readonly TextBox _updateChannelTextBox = new();
    private Button? _saveButton;

    public SettingsForm(EnterpriseConfiguration config, IAgentConfigurationService? service)
    {
        _config = config;
        _configService = service;
        InitializeComponent();
        LoadValues();
    }

    private void InitializeComponent()
    {
        this.Text = "Settings";
        this.Size = new Size(460, 430);
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.ShowInTaskbar = false;
        this.Font = new Font("Segoe UI", 9F);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(15),
            AutoSize = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        void AddRow(string label, Control control)
        {
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(control);
        }

        AddRow("Broker URL:", _brokerUrlTextBox);
        AddRow("Company ID:", _companyIdTextBox);
        AddRow("Company name:", _companyNameTextBox);
        AddRow("Deployment key:", _deploymentKeyTextBox);
        AddRow("Target FPS:", _targetFpsUpDown);
        AddRow("Update channel:", _updateChannelTextBox);
        AddRow("", _autoUpdateCheckBox);

        _saveButton = new Button { Text = "Save", Size = new Size(80, 30), FlatStyle = FlatStyle.System };
        var cancelButton = new Button { Text = "Cancel", Size = new Size(80, 30), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        _saveButton.Click += async (s, e) => await SaveAsync();

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 50,
            Padding = new Padding(10)
        };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(_saveButton);

        this.Controls.Add(layout);
        this.Controls.Add(buttons);
        this.AcceptButton = _saveButton;
        this.CancelButton = cancelButton;
    }

    private void LoadValues()
    {
        _brokerUrlTextBox.Text = _config.BrokerUrl;
        _companyIdTextBox.Text = _config.CompanyId;
        _companyNameTextBox.Text = _config.CompanyName;
        _deploymentKeyTextBox.Text = _config.DeploymentKey;
        _targetFpsUpDown.Value = Math.Clamp(_config.TargetFps, 5, 60);
        _updateChannelTextBox.Text = _config.UpdateChannel;
        _autoUpdateCheckBox.Checked = _config.AutoUpdate;
    }

    private async Task SaveAsync()
    {
        // The edits are checked on a copy, so a refused save leaves the live configuration as it was.
        var edited = JsonSerializer.Deserialize<EnterpriseConfiguration>(JsonSerializer.Serialize(_config))!;
        edited.BrokerUrl = _brokerUrlTextBox.Text.Trim();
        edited.CompanyId = _companyIdTextBox.Text.Trim();
        edited.CompanyName = _companyNameTextBox.Text.Trim();
        edited.DeploymentKey = _deploymentKeyTextBox.Text.Trim();
        edited.TargetFps = (int)_targetFpsUpDown.Value;
        edited.UpdateChannel = _updateChannelTextBox.Text.Trim();
        edited.AutoUpdate = _autoUpdateCheckBox.Checked;

        // Only the broker URL rules refuse a save: the other rules concern fields this form does
        // not offer (update signing is machine policy) or that an agent may run without.
        var errors = edited.Validate()
            .Where(error => error.StartsWith("Broker URL", StringComparison.Ordinal))
            .ToList();
        if (errors.Count > 0)
        {
            _ = MessageBox.Show(this, string.Join("\n", errors), "Invalid Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _brokerUrlTextBox.Focus();
            return;
        }

        if (_saveButton != null) _saveButton.Enabled = false;
        try
        {
            _config.BrokerUrl = edited.BrokerUrl;
            _config.CompanyId = edited.CompanyId;
            _config.CompanyName = edited.CompanyName;
            _config.DeploymentKey = edited.DeploymentKey;
            _config.TargetFps = edited.TargetFps;
            _config.UpdateChannel = edited.UpdateChannel;
            _config.AutoUpdate = edited.AutoUpdate;

            await new ConfigurationManager().SaveConfigurationAsync(_config, ConfigurationScope.User);

            if (_configService != null)
            {
                // A server URL or provisioning key stored by the service wins over the enterprise
                // values, so those are updated too or the edits would not take effect.
                var agentConfig = _configService.GetConfiguration();
                agentConfig.ServerUrl = _config.BrokerUrl;
                if (!string.IsNullOrWhiteSpace(_config.DeploymentKey))
                    agentConfig.ProvisioningKey = _config.DeploymentKey;
                agentConfig.AutoUpdate = _config.AutoUpdate;
                await _configService.SaveConfigurationAsync(agentConfig);
            }

            _ = MessageBox.Show(this, "Settings saved. Connection changes take effect when the agent restarts.",
                "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, $"Failed to save settings: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (_saveButton != null) _saveButton.Enabled = true;
        }
    }
}
