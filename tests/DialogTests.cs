/*
 * Tests the PIN expiry bookkeeping, the PIN expiry notice and the bank and licence forms. Modal
 * dialogs are answered by ClickWhenShown, and the expiry test works on a registry key named after
 * a fresh random token, which it deletes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Styx.Token.UserManager.Services;
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    /// <summary>The PIN expiry notice and the two dialogs; the tests of one class run one at a time.</summary>
    public class DialogTests
    {
        /// <summary>Shows a modal dialog and clicks its button of that text once it is up.</summary>
        private static bool ClickWhenShown(string buttonText, Func<bool> show)
        {
            // The handler runs on Application.Idle, which the modal loop of show raises once it
            // has nothing to do, so the dialog is up by then; until a matching button exists it
            // just returns and waits for the next idle.
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                // Only buttons placed directly on an open form are searched, not those inside
                // panels or other containers.
                var button = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Button>())
                    .FirstOrDefault(b => b.Text == buttonText);
                if (button == null)
                    return;
                // Unsubscribing before the click keeps a second idle from clicking again while the
                // dialog closes.
                Application.Idle -= onIdle;
                button.PerformClick();
            };
            Application.Idle += onIdle;
            try
            {
                return show();
            }
            finally
            {
                // Removing the handler again covers a dialog that closed without the button
                // appearing, so the handler cannot click in a later test.
                Application.Idle -= onIdle;
            }
        }

        [Fact]
        public void PinExpiryCountsNinetyDaysAndNotifiesOnceADay()
        {
            var token = "T" + Guid.NewGuid().ToString("N");
            var keyPath = @"SOFTWARE\SyrerelTech\ActiveX\CASClient\PinExpiry\" + token;
            try
            {
                Assert.False(PinExpiryService.ShouldNotify(token, out int daysLeft));
                Assert.Equal(90, daysLeft);

                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                    key.SetValue("changed", DateTime.Today.AddDays(-80).ToString("yyyy-MM-dd"));
                Assert.Equal(10, PinExpiryService.DaysLeft(token));
                // A change 80 days ago leaves 10 days, and the test expects that to make a notice
                // due.
                Assert.True(PinExpiryService.ShouldNotify(token, out daysLeft));
                Assert.Equal(10, daysLeft);
                PinExpiryService.MarkNotified(token);
                // After MarkNotified, no second notice is due on the same day.
                Assert.False(PinExpiryService.ShouldNotify(token, out daysLeft));

                PinExpiryService.RecordPinChanged(token);
                Assert.Equal(90, PinExpiryService.DaysLeft(token));
                Assert.False(PinExpiryService.ShouldNotify(token, out daysLeft));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }

            // ShowNotice answers true for the first button named here and false for the second,
            // and the token's name argument is optional.
            Assert.True(ClickWhenShown("Сменить PIN сейчас", () => PinExpiryDialog.ShowNotice(10, "ePass 1234")));
            Assert.False(ClickWhenShown("Позже", () => PinExpiryDialog.ShowNotice(2)));
        }

        [Fact]
        public void BankListSetsTheChosenBank()
        {
            // BankList reads BaseDirectory + "ListOfBanks.dat"; under xunit that folder has no trailing slash.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The copy places the list where the joined path points, as /x/binListOfBanks.dat for
            // a base folder /x/bin.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                File.Copy(Path.Combine(baseDir, "ListOfBanks.dat"), baseDir + "ListOfBanks.dat", true);

            using (var form = new BankList())
            {
                form.Show();
                var banks = (ComboBox)form.Controls["cb_banklist"];
                var ok = (Button)form.Controls["button1"];
                Assert.Equal(new[] { "Demo Bank", "Test Bank", "Sample Bank" }, banks.Items.Cast<string>());

                // OK with nothing chosen sets no bank and leaves DialogResult at None, so the form
                // stays open.
                ok.PerformClick();
                Assert.Null(form.selectedBank);
                Assert.Null(form.bankURL);
                Assert.Equal(DialogResult.None, form.DialogResult);

                banks.SelectedItem = "Test Bank";
                ok.PerformClick();
                Assert.Equal("Test Bank", form.selectedBank);
                Assert.Equal("https://test-bank.example.com/", form.bankURL);
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        [Fact]
        public void LicenseFormShowsTheMakerAndVersion()
        {
            using (var form = new LicenseForm())
            {
                var texts = form.Controls.OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("TorraVio", texts);
                Assert.Contains("Версия: " + typeof(LicenseForm).Assembly.GetName().Version, texts);
                Assert.True(ClickWhenShown("Закрыть", () => form.ShowDialog() == DialogResult.Cancel));
            }
        }
    }
}
