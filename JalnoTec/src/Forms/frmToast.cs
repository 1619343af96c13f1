using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoTec.Forms
{
    /// <summary>
    /// A notification shown at the bottom right of the screen that closes by itself after a few
    /// seconds or when clicked.
    /// </summary>
    public class frmToast : Form
    {
        private readonly Label _title = new Label { Dock = DockStyle.Top, Height = 28, Font = new Font(SystemFonts.DefaultFont.FontFamily, 11, FontStyle.Bold) };
        private readonly Label _message = new Label { Dock = DockStyle.Fill };
        private readonly Timer _timer = new Timer { Interval = 6000 };

        public frmToast()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(360, 110);
            Padding = new Padding(10);
            BackColor = Color.White;
            Controls.Add(_message);
            Controls.Add(_title);
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
            _timer.Tick += (s, e) => Close();
            _title.Click += (s, e) => Close();
            _message.Click += (s, e) => Close();
            Shown += (s, e) => _timer.Start();
        }

        /// <summary>
        /// The agent, when given, is the support agent who wrote the message.
        /// </summary>
        public void SetMessage(string title, string message, int type, string agent)
        {
            _title.Text = title;
            _message.Text = string.IsNullOrEmpty(agent) ? message : agent + ": " + message;
        }
    }
}
