/*
 * Shows a borderless, always-on-top window centered on screen with a title, a status line and a
 * progress bar while a launcher starts. Other code updates it through SetStatus, which marshals
 * each change onto the form's UI thread with Invoke, so it can be called from a worker thread once
 * the handle exists. A Paint handler draws the outline the missing frame would give.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenneVan
{
    public class SplashForm : Form
    {
        private Label titleLabel;
        private Label statusLabel;
        private ProgressBar progressBar;

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(420, 160);
            BackColor = Color.FromArgb(24, 24, 28);
            ForeColor = Color.White;
            ShowInTaskbar = true;
            TopMost = true;

            try {
                // Uses the executable's associated icon; any failure keeps the default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { /* ignore if no icon */ }

            titleLabel = new Label {
                Text = "Create Content SMP",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 240, 245),
                Location = new Point(24, 22),
                AutoSize = true
            };

            statusLabel = new Label {
                Text = "Initializing launcher...",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(170, 170, 185),
                Location = new Point(24, 66),
                Size = new Size(372, 24),
                AutoEllipsis = true
            };

            progressBar = new ProgressBar {
                Location = new Point(24, 100),
                Size = new Size(372, 14),
                Style = ProgressBarStyle.Continuous,
                Value = 5
            };

            Controls.Add(titleLabel);
            Controls.Add(statusLabel);
            Controls.Add(progressBar);

            // Drawing at Width - 1 and Height - 1 keeps the right and bottom edges inside the
            // visible area.
            Paint += (s, e) => {
                using (var p = new Pen(Color.FromArgb(60, 60, 75), 1.5f)) {
                    e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                }
            };
        }

        public void SetStatus(string text, int progress)
        {
            // Calls made before the handle exists or after disposal are dropped, because Invoke
            // needs a live handle.
            if (IsDisposed || !IsHandleCreated) return;
            try {
                Invoke(new Action(() => {
                    statusLabel.Text = text;
                    // Clamps to the bar's default 0–100 range, so 130 becomes 100 and -5 becomes
                    // 0, since ProgressBar throws outside Minimum and Maximum.
                    progressBar.Value = Math.Max(0, Math.Min(100, progress));
                    // Repaints at once, so the update shows even if the UI thread stays busy right
                    // afterwards.
                    Refresh();
                }));
            } catch { /* ignore invoke errors during close */ }
        }
    }
}
