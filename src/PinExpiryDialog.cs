/*
 * Builds and shows a borderless, always-on-top notice about an expiring PIN, then reports whether
 * the user chose to change it. ShowNotice creates the dialog, shows it modally and turns the
 * button result into a bool. The constructor lays out every control from daysLeft alone:
 * non-positive values mean expired (badge "!" and a single button), 1 to 3 days mean urgent, and
 * larger values get the calmer style. Controls and the form get rounded outlines from GDI regions
 * whose handles are freed right after copying.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Уведомление об истечении срока действия PIN: безрамочное окно
    /// с синей шапкой сверху, скруглёнными углами и плоскими кнопками.
    /// </summary>
    public class PinExpiryDialog : DraggableForm
    {
        /// <summary>Оставшихся дней.</summary>
        private readonly int _daysLeft;

        /// <summary>
        /// Returns a GDI handle to a rectangle with rounded corners; the last two arguments are the
        /// width and height of the corner ellipse, and the right and bottom edges are excluded,
        /// which is why callers pass size + 1.
        /// </summary>
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(
            int x1, int y1, int x2, int y2, int w, int h);

        /// <summary>
        /// Frees a GDI handle; each region handle made here is released right after Region.FromHrgn
        /// copies it, so no GDI objects pile up.
        /// </summary>
        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        private PinExpiryDialog(int daysLeft, string tokenLabel)
        {
            _daysLeft = daysLeft;
            bool expired = daysLeft <= 0;
            // daysLeft 0 and negative values also count as urgent, so expired PINs get the urgent
            // colours and wording too.
            bool urgent = daysLeft <= 3; // критично за 3 дня до истечения / просрочен
            Color accent = urgent ? Color.FromArgb(229, 57, 53) : Color.FromArgb(245, 124, 0);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(440, 250);
            TopMost = true;
            ShowInTaskbar = false;

            // --- шапка ---
            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.FromArgb(33, 150, 243)
            };
            Label lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 13f),
                Text = "Срок действия PIN"
            };
            header.Controls.Add(lblTitle);
            Controls.Add(header);

            // --- бейдж с оставшимися днями (цвет предупреждения поверх белого) ---
            Panel badge = new Panel
            {
                Location = new Point(28, 78),
                Size = new Size(72, 72),
                BackColor = Color.White
            };
            // The lambda captures accent, expired and daysLeft, so each repaint draws the same
            // circle and text without reading fields. The ellipse spans 0..71 so it fits inside
            // the 72-pixel panel.
            badge.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush br = new SolidBrush(accent))
                    e.Graphics.FillEllipse(br, 0, 0, 71, 71);
                // A value of 0 also shows "!" here, even though the title below reads "expires
                // today".
                string text = expired ? "!" : daysLeft.ToString();
                using (Font f = new Font("Segoe UI Semibold", expired ? 30f : 26f, FontStyle.Bold))
                using (StringFormat sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                    e.Graphics.DrawString(text, f, Brushes.White,
                        new RectangleF(0, 0, 72, 72), sf);
            };
            Controls.Add(badge);

            // --- текст ---
            string title;
            // Four cases: below 0 is expired, 0 is today, 1 to 3 gets the "Срочно" prefix, and 4
            // or more gets the plain text. Plural is reached only with positive values.
            if (daysLeft < 0)
                title = "Срок действия PIN истёк";
            else if (daysLeft == 0)
                title = "PIN истекает сегодня";
            else if (urgent)
                title = "Срочно: PIN истекает через " + daysLeft + " " + Plural(daysLeft);
            else
                title = "PIN истекает через " + daysLeft + " " + Plural(daysLeft);

            Label lblMsg = new Label
            {
                Location = new Point(116, 82),
                Size = new Size(300, 26),
                AutoSize = false,
                Font = new Font("Segoe UI Semibold", 12f),
                ForeColor = (urgent ? Color.FromArgb(198, 40, 40) : Color.FromArgb(38, 50, 56)),
                Text = title
            };
            Controls.Add(lblMsg);

            string advice = urgent
                ? "Пора сменить пароль (PIN)! Смените его сейчас, иначе можно потерять доступ к сертификату."
                : "Рекомендуем сменить PIN, чтобы сохранить доступ к сертификату.";

            Label lblTokenAndAdvice = new Label
            {
                Location = new Point(116, 112),
                Size = new Size(300, 60),
                AutoSize = false,
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(97, 97, 97),
                Text = string.IsNullOrEmpty(tokenLabel)
                    ? advice
                    : "Токен: " + tokenLabel + "\n" + advice
            };
            Controls.Add(lblTokenAndAdvice);

            // --- кнопки: "Сменить PIN сейчас" — первичная ---
            Button btnYes = new Button
            {
                Text = "Сменить PIN сейчас",
                DialogResult = DialogResult.Yes
            };

            int btnY = 190, btnH = 40, gap = 12, mx = 24;
            // With the 440-pixel client width, full = 440 - 2*24 = 392, so buttons span x = 24 to
            // 416.
            int full = ClientSize.Width - 2 * mx;

            if (expired)
            {
                // PIN просрочен: кнопки "Позже" нет, единственная кнопка занимает всю ширину.
                btnYes.SetBounds(mx, btnY, full, btnH);
                StyleButton(btnYes, true);
                RoundControl(btnYes, 10);
                Controls.Add(btnYes);
                AcceptButton = btnYes;
                // Escape is mapped to the same Yes button, so closing with Escape still reports
                // "change now".
                CancelButton = btnYes; // Escape
            }
            else
            {
                Button btnNo = new Button
                {
                    Text = "Позже",
                    DialogResult = DialogResult.No
                };
                int yesW = 230;
                btnYes.SetBounds(mx, btnY, yesW, btnH);
                // "Позже" starts at 24 + 230 + 12 = 266 and is 392 - 230 - 12 = 150 wide, ending
                // at the same right margin as the expired layout.
                btnNo.SetBounds(mx + yesW + gap, btnY, full - yesW - gap, btnH);
                StyleButton(btnYes, true);
                StyleButton(btnNo, false);
                // Rounding must follow SetBounds, because RoundControl sizes the region from the
                // control's current Width and Height.
                RoundControl(btnYes, 10);
                RoundControl(btnNo, 10);
                Controls.Add(btnYes);
                Controls.Add(btnNo);
                AcceptButton = btnYes;
                CancelButton = btnNo;
            }

            // The form has no border, so Width and Height equal the 440 x 250 client size, and the
            // whole window gets 16-pixel rounded corners.
            IntPtr hrgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 16, 16);
            Region = Region.FromHrgn(hrgn);
            DeleteObject(hrgn);
        }

        private static string Plural(int n)
        {
            // Picks the Russian noun form from the last two digits. For example, 21 gives n100 =
            // 21 and n10 = 1, so "день". 12 falls in 11..19 and gives "дней". 3 gives "дня", and
            // 25 gives "дней".
            int n100 = Math.Abs(n) % 100, n10 = n100 % 10;
            if (n100 > 10 && n100 < 20) return "дней";
            if (n10 == 1) return "день";
            if (n10 >= 2 && n10 <= 4) return "дня";
            return "дней";
        }

        private static void StyleButton(Button b, bool primary)
        {
            // Flat style with zero border and UseVisualStyleBackColor off lets BackColor and the
            // hover and press colours set below take effect.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI Semibold", 9.5f);
            if (primary)
            {
                b.BackColor = Color.FromArgb(33, 150, 243);
                b.ForeColor = Color.White;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 136, 229);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(21, 101, 192);
            }
            else
            {
                b.BackColor = Color.FromArgb(236, 239, 241);
                b.ForeColor = Color.FromArgb(69, 90, 100);
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(224, 224, 224);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(207, 216, 220);
            }
        }

        private static void RoundControl(Control c, int radius)
        {
            // A zero-sized or null control is left unrounded, since a region built from it would
            // be empty.
            if (c == null || c.Width <= 0 || c.Height <= 0) return;
            IntPtr hrgn = CreateRoundRectRgn(0, 0, c.Width + 1, c.Height + 1, radius, radius);
            c.Region = Region.FromHrgn(hrgn);
            DeleteObject(hrgn);
        }

        /// <summary>
        /// Показывает уведомление. Возвращает true, если пользователь нажал
        /// "Сменить PIN сейчас". При daysLeft &lt;= 0 доступна только смена.
        /// </summary>
        public static bool ShowNotice(int daysLeft, string tokenLabel = null)
        {
            // The using block disposes the dialog once ShowDialog returns. Only DialogResult.Yes,
            // from the primary button or Enter/Escape in the expired layout, yields true.
            using (PinExpiryDialog dlg = new PinExpiryDialog(daysLeft, tokenLabel))
                return dlg.ShowDialog() == DialogResult.Yes;
        }
    }
}
