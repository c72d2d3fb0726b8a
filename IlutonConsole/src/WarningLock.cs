using System;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// The warning before an automatic lock: while shown it counts COUNTDOWN_MAX seconds down, then
    /// hides and raises WarningLockTimeout. Hiding it earlier cancels the lock.
    /// </summary>
    public class WarningLock : Form
    {
        private static WarningLock instance;
        private readonly Label labelCountdown = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Timer timerCountdown = new Timer { Interval = 1000 };
        private int countdown;

        public event Action WarningLockTimeout;

        /// <summary>
        /// Seconds from showing the warning to the lock.
        /// </summary>
        public int COUNTDOWN_MAX { get; set; } = 3;

        public static WarningLock Instance => instance ?? (instance = new WarningLock());

        public WarningLock()
        {
            Text = "iLUTon";
            Size = new Size(320, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Controls.Add(labelCountdown);
            timerCountdown.Tick += TimerCountdown_Tick;
            VisibleChanged += WarningLock_VisibleChanged;
            // Closing the warning only hides it (and so cancels the lock); the form is kept for the next one.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Hide();
            };
        }

        private void WarningLock_VisibleChanged(object sender, EventArgs e)
        {
            timerCountdown.Stop();
            if (!Visible) return;
            countdown = COUNTDOWN_MAX;
            ShowCountdown();
            timerCountdown.Start();
        }

        private void TimerCountdown_Tick(object sender, EventArgs e)
        {
            countdown--;
            if (countdown > 0)
            {
                ShowCountdown();
                return;
            }
            Hide();
            WarningLockTimeout?.Invoke();
        }

        private void ShowCountdown()
        {
            labelCountdown.Text = Properties.Settings.Default.Language == "jp"
                ? $"{countdown}秒後にPCをロックします"
                : $"The PC will be locked in {countdown} s";
        }
    }
}
