/*
 * Builds a fixed-size dialog in code with absolute positions, moving a running y offset down the
 * form. The pay button opens the payment page for this computer's device code, and TrayApp's
 * 45-second poll then completes the unlock. The code box sends a typed code to the server and, if
 * the server accepts it, passes it to the callback supplied by TrayApp. The form stores no code
 * itself; saving is left to that callback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MimeNo
{
    /// <summary>The screen that appears once the free 15 minutes are used: a UPI pay button and a
    /// box for an unlock code.</summary>
    internal sealed class UnlockForm : Form
    {
        /// <summary>
        /// The shared Settings object; only Device is read here.
        /// </summary>
        private readonly Settings st;
        /// <summary>
        /// Called with an accepted code; TrayApp's handler saves it and closes this form.
        /// </summary>
        private readonly Action<string> onUnlocked;
        private readonly TextBox codeBox;
        private readonly Label status;
        private readonly Button unlockButton;

        public UnlockForm(Settings settings, Icon icon, Action<string> onUnlocked)
        {
            st = settings;
            this.onUnlocked = onUnlocked;
            Text = "BrideLix Christmas";
            Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10);
            // Layout numbers are written for 96 DPI and are scaled up on higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(470, 400);
            Padding = new Padding(24);

            // Running vertical position: each block adds its height plus a gap, for example 24 +
            // 92 = 116 for the pay button.
            int y = 24;
            var logo = new PictureBox {
                Image = new Icon(icon, 64, 64).ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(24, y), Size = new Size(56, 56)
            };
            var headline = new Label {
                Text = "Your 15 free minutes are up",
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 25, 35),
                AutoSize = true,
                Location = new Point(94, y)
            };
            var price = new Label {
                Text = "Keep the snow, lights and Santa on your laptop for good: " + Settings.Price + ", once.",
                ForeColor = Color.FromArgb(70, 70, 85),
                Location = new Point(96, y + 36), Size = new Size(350, 42)
            };

            y += 92;
            var pay = new Button {
                Text = "Pay " + Settings.Price + " with UPI",
                Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(214, 40, 40),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(24, y), Size = new Size(422, 46),
                Cursor = Cursors.Hand
            };
            pay.FlatAppearance.BorderSize = 0;
            // status is assigned later in this constructor, but the handler reads it only on a
            // click, after the constructor has finished.
            pay.Click += (s, e) => {
                Unlock.Open(Unlock.PayUrl(st.Device));
                // No code is needed after paying; the app's own polling notices the payment.
                status.Text = "Waiting for your payment... it unlocks by itself, keep this app running.";
            };

            y += 54;
            var info = new Label {
                Text = "Scan the QR code on the page with any UPI app (GPay, PhonePe, Paytm). Once your payment is confirmed, BrideLix Christmas unlocks by itself.",
                ForeColor = Color.FromArgb(90, 90, 105),
                Location = new Point(24, y), Size = new Size(422, 44)
            };

            y += 58;
            var hasCode = new Label {
                Text = "Have an unlock code?",
                AutoSize = true,
                Location = new Point(24, y),
                ForeColor = Color.FromArgb(40, 40, 50)
            };
            y += 24;
            codeBox = new TextBox {
                Location = new Point(24, y), Size = new Size(300, 28),
                CharacterCasing = CharacterCasing.Upper
            };
            unlockButton = new Button {
                Text = "Unlock",
                Location = new Point(332, y - 2), Size = new Size(114, 31)
            };
            unlockButton.Click += async (s, e) => {
                string code = codeBox.Text.Trim();
                // A code shorter than 4 characters after trimming is rejected without a server
                // call.
                if (code.Length < 4) { status.Text = "Type the code exactly as you received it."; return; }
                // The button stays disabled during the request, so neither a second click nor
                // Enter can send it again; it is re-enabled whatever the result.
                unlockButton.Enabled = false;
                status.Text = "Checking...";
                bool ok = await Unlock.RedeemAsync(st.Device, code);
                unlockButton.Enabled = true;
                // On success the callback saves the code and closes this form.
                if (ok) onUnlocked(code);
                else status.Text = "That code didn't work for this computer. Check it, and that you're online.";
            };
            // Pressing Enter in the code box presses Unlock.
            AcceptButton = unlockButton;

            y += 38;
            status = new Label {
                Location = new Point(24, y), Size = new Size(422, 40),
                ForeColor = Color.FromArgb(200, 40, 40)
            };

            y += 44;
            var foot = new Label {
                Text = "Your computer's code: " + st.Device + "  (it's in the UPI note, so we can match your payment)",
                ForeColor = Color.FromArgb(120, 120, 135),
                Font = new Font("Segoe UI", 8.5F),
                Location = new Point(24, y), Size = new Size(422, 20)
            };
            y += 26;
            var brideLixLink = new LinkLabel {
                Text = "Also free: BrideLix, ambient light for Netflix, Prime Video and YouTube",
                Location = new Point(24, y), Size = new Size(422, 22),
                LinkColor = Color.FromArgb(214, 90, 40),
                Font = new Font("Segoe UI", 9)
            };
            brideLixLink.LinkClicked += (s, e) => Unlock.Open(Unlock.BrideLixUrl);

            // All controls are added at the end, since their positions were fixed above.
            Controls.AddRange(new Control[] { logo, headline, price, pay, info, hasCode, codeBox, unlockButton, status, foot, brideLixLink });
        }

        public void ShowStatus(string text) { status.Text = text; }
    }
}
