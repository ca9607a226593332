using System;
using System.Drawing;
using System.Windows.Forms;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Topmost banner telling the local user that remote viewers are connected, with a Disconnect
    /// button. Created and driven by ViewerOverlayService on its own UI thread.
    /// </summary>
    public class ViewerOverlayForm : Form
    {
        private readonly Label _messageLabel;
        private readonly Button _disconnectButton;

        /// <summary>
        /// Raised on the form's UI thread when the user clicks Disconnect.
        /// </summary>
        public event Action? DisconnectClicked;

        public ViewerOverlayForm()
        {
            Text = "Remote viewers connected";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(460, 44);
            BackColor = Color.FromArgb(200, 40, 40);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            _messageLabel = new Label
            {
                Text = "A remote viewer is connected",
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 0, 0, 0)
            };

            _disconnectButton = new Button
            {
                Text = "Disconnect",
                Dock = DockStyle.Right,
                Width = 100,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(200, 40, 40),
                Cursor = Cursors.Hand
            };
            _disconnectButton.FlatAppearance.BorderSize = 0;
            _disconnectButton.Click += (s, e) => DisconnectClicked?.Invoke();

            var buttonHost = new Panel { Dock = DockStyle.Right, Width = 110, Padding = new Padding(0, 7, 10, 7) };
            buttonHost.Controls.Add(_disconnectButton);

            Controls.Add(_messageLabel);
            Controls.Add(buttonHost);
        }

        /// <summary>
        /// The banner is a notice, so showing it never takes focus from the user's window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // A tool window stays out of Alt+Tab.
                const int WS_EX_TOOLWINDOW = 0x00000080;
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Top centre of the primary screen's working area.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top);
        }

        /// <summary>
        /// Shows how many viewers are connected and, where known, who they are.
        /// </summary>
        public void UpdateContent(ViewerSessionUpdate update)
        {
            var count = update.ViewerCount;
            var who = update.ViewerEmails is { Count: > 0 }
                ? ": " + string.Join(", ", update.ViewerEmails)
                : "";
            _messageLabel.Text = count == 1
                ? $"1 remote viewer is connected{who}"
                : $"{count} remote viewers are connected{who}";
            // Re-asserted so the banner comes back above windows that took topmost since.
            TopMost = true;
        }
    }
}
