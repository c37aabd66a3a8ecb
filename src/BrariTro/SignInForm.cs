/*
 * Shows a modal dialog that collects an email and a password and passes them to the client's
 * SignInAsync. The email box is prefilled from the client's session. On success the dialog closes
 * with DialogResult.OK. On failure it stays open and shows the error inline so the user can retry.
 * Cancel or Esc closes it with DialogResult.Cancel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RvtToCAD.BrariTro
{
    /// <summary>
    /// Modal email + password sign-in.
    /// </summary>
    internal sealed class SignInForm : Form
    {
        /// <summary>
        /// Client that supplies the prefilled email through its Session and performs the actual
        /// sign-in.
        /// </summary>
        private readonly BrariTroClient _client;
        private readonly TextBox _email;
        private readonly TextBox _password;
        private readonly Button _signIn;
        private readonly Label _error;

        internal SignInForm(BrariTroClient client)
        {
            _client = client;
            Text = "Sign in to BrariTro";
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            var layout = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill
            };

            layout.Controls.Add(new Label
            {
                Text = "Sign in with your BrariTro account to push drawings.",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            });

            layout.Controls.Add(new Label { Text = "Email", AutoSize = true });
            // Prefilling from the session means a returning user only needs the password, and the
            // Shown handler then focuses the password box.
            _email = new TextBox { Width = 320, Text = client.Session.Email, Margin = new Padding(0, 2, 0, 10) };
            layout.Controls.Add(_email);

            layout.Controls.Add(new Label { Text = "Password", AutoSize = true });
            _password = new TextBox { Width = 320, UseSystemPasswordChar = true, Margin = new Padding(0, 2, 0, 6) };
            layout.Controls.Add(_password);

            var forgot = new LinkLabel { Text = "Forgot your password?", AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
            // OpenUrl swallows any failure to launch, so a click on this link never throws.
            forgot.LinkClicked += (_, _) => OpenUrl("https://field.braritro.example");
            layout.Controls.Add(forgot);

            // Stays hidden until ShowError runs. A maximum width of 320 with height 0 wraps long
            // messages to the text box width while the label grows downward.
            _error = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(320, 0),
                ForeColor = Color.Firebrick,
                Visible = false,
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.Controls.Add(_error);

            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 0)
            };
            // Setting DialogResult on the button closes the modal dialog with Cancel without
            // needing a click handler.
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            _signIn = new Button { Text = "Sign in", AutoSize = true };
            // SignInAsync catches its own exceptions, so none escape this async void handler.
            _signIn.Click += async (_, _) => await SignInAsync();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(_signIn);
            layout.Controls.Add(buttons);

            Controls.Add(layout);
            // Enter triggers the sign-in click and Esc triggers the cancel button.
            AcceptButton = _signIn;
            CancelButton = cancel;

            Shown += (_, _) =>
            {
                // Focus is moved on Shown because controls cannot take focus before the form is
                // visible.
                if (string.IsNullOrEmpty(_email.Text)) _email.Focus();
                else _password.Focus();
            };
        }

        private async System.Threading.Tasks.Task SignInAsync()
        {
            // An email of only spaces is rejected, but the password is checked only for emptiness,
            // so a password of spaces is sent on.
            if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrEmpty(_password.Text))
            {
                ShowError("Enter your email and password.");
                return;
            }

            // Disabling the button stops a second click or Enter from starting an overlapping
            // sign-in while the call is awaited.
            _signIn.Enabled = false;
            _error.Visible = false;
            UseWaitCursor = true;
            try
            {
                await _client.SignInAsync(_email.Text, _password.Text);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (BrariTroException ex)
            {
                // Errors from the service carry a user-facing message, which is shown as is.
                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is treated as a connection problem, with its message
                // appended on a new line.
                ShowError("Couldn't reach BrariTro. Check your internet connection.\n" + ex.Message);
            }
            finally
            {
                // This also runs after a successful Close, restoring the controls either way.
                UseWaitCursor = false;
                _signIn.Enabled = true;
                // Selecting the password lets a retry overwrite it by typing.
                _password.SelectAll();
            }
        }

        private void ShowError(string message)
        {
            _error.Text = message;
            _error.Visible = true;
        }

        internal static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* nothing else to do */ }
        }
    }
}
