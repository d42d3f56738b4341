using System;
using System.Drawing;
using System.Windows.Forms;

namespace FendetroOffice
{
    /// <summary>The modeless window shown while an item is checked.</summary>
    public sealed class DlpProgressDialog : Form
    {
        public DlpProgressDialog()
        {
            Text = "Microsoft Outlook";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the user cannot close the window.
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 90);
            Controls.Add(new Label { Text = "Checking this item for sensitive content...", Location = new Point(16, 16), AutoSize = true });
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(16, 48), Size = new Size(328, 20) });
        }
    }

    /// <summary>A small notice at the corner of the screen that closes itself.</summary>
    public sealed class DlpErrorToast : Form
    {
        private const int VisibleMs = 8000;

        private DlpErrorToast(string message, string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(340, 80);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Width and Height include the border, and they are read after ClientSize is set. This
            // places the toast 12 px inside the bottom-right corner of the working area, which
            // leaves out the taskbar.
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
            Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(8) });
            Timer timer = new Timer { Interval = VisibleMs };
            // Disposing the timer in its own Tick makes it fire once, so the toast closes after
            // 8000 ms. It ticks only while a message loop runs.
            timer.Tick += (s, e) => { timer.Dispose(); Close(); };
            timer.Start();
        }

        /// <summary>
        /// The toast appears without taking focus from the window the user is typing in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public static void Show(string message, string title)
        {
            new DlpErrorToast(message, title).Show();
        }
    }
}
