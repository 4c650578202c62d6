/*
 * Builds a borderless, always-on-top about dialog that shows a manufacturer name taken from the
 * instanceName app setting, falling back to a fixed name when that is blank, plus the executing
 * assembly's version and a close button. The constructor only calls BuildUI, which creates and
 * positions every control. The title bar's mouse handlers share the two drag fields to let the
 * user move the frameless window.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Styx.Token.UserManager
{
    public class LicenseForm : Form
    {
        /// <summary>
        /// True between a left-button press and release on the title bar; the move handlers use it
        /// to decide whether to reposition the form.
        /// </summary>
        private bool _dragging = false;
        /// <summary>
        /// Cursor position at the press, in client coordinates of the title label or panel.
        /// </summary>
        private Point _dragStart;

        private static readonly Color BluePrimary = Color.FromArgb(33, 150, 243);
        private static readonly Color HoverBlue = Color.FromArgb(30, 136, 229);
        private static readonly Color PressBlue = Color.FromArgb(21, 101, 192);
        private static readonly Color TextDark = Color.FromArgb(33, 33, 33);
        private static readonly Color GrayText = Color.FromArgb(97, 97, 97);
        private static readonly Color GrayBorder = Color.FromArgb(189, 189, 189);

        public LicenseForm()
        {
            BuildUI();
        }
        private void BuildUI()
        {
            Width = 500; Height = 220;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = Color.White;
            ShowInTaskbar = false;

            Paint += (s, e) =>
            {
                // Width - 1 and Height - 1 keep the right and bottom edges of the 1-pixel outline
                // inside the client area, standing in for the frame that the None border style
                // removes.
                using (var pen = new Pen(Color.FromArgb(200, 200, 200), 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            var titlePanel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = BluePrimary };
            var titleLabel = new Label
            {
                Text = "О программе",
                Font = new Font("Segoe UI Semibold", 13f),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The label fills the panel, so both need handlers. The form moves by the cursor's
            // offset from the press point: pressed at (10,5) and moved to (14,8), it shifts by
            // (4,3).
            titleLabel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _dragging = true; _dragStart = e.Location; } };
            titleLabel.MouseMove += (s, e) => { if (_dragging) Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y); };
            titleLabel.MouseUp += (s, e) => { _dragging = false; };
            titlePanel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _dragging = true; _dragStart = e.Location; } };
            titlePanel.MouseMove += (s, e) => { if (_dragging) Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y); };
            titlePanel.MouseUp += (s, e) => { _dragging = false; };
            titlePanel.Controls.Add(titleLabel);

            // Layout starts 16 pixels below the 50-pixel title panel; each label adds its row
            // height to y.
            int y = 66;

            string instanceName = System.Configuration.ConfigurationManager.AppSettings["instanceName"];
            string manufacturer = !string.IsNullOrWhiteSpace(instanceName) ? instanceName : "TorraVio";
            // Version.ToString gives the four-part assembly version.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            var lblManufacturer = new Label { Text = manufacturer, Font = new Font("Segoe UI Semibold", 12f), ForeColor = TextDark, Location = new Point(24, y), AutoSize = true };
            y += 30;
            var lblVersion = new Label { Text = "Версия: " + version, Font = new Font("Segoe UI", 10f), ForeColor = GrayText, Location = new Point(24, y), AutoSize = true };
            y += 44;

            // At x 376 with width 100, the button ends 24 pixels from the right edge, matching the
            // labels' left margin.
            var btnClose = new Button
            {
                Text = "Закрыть",
                Width = 100,
                Height = 38,
                Location = new Point(376, y),
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = GrayText,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = GrayBorder;
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 245);
            btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(224, 224, 224);

            Controls.AddRange(new Control[] { titlePanel, lblManufacturer, lblVersion, btnClose });
            // With CancelButton set and DialogResult Cancel, the Escape key or a click closes a
            // modal showing and returns Cancel.
            CancelButton = btnClose;
        }

    }
}
