using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RvtToCAD.BrariTro
{
    /// <summary>
    /// Progress window shown while an upload runs, with a Cancel button. Closing it mid-upload
    /// is blocked.
    /// </summary>
    internal sealed class UploadProgressForm : Form
    {
        private readonly Func<IProgress<double>, CancellationToken, Task> _work;
        private readonly ProgressBar _bar;
        private readonly Label _label;
        private readonly Button _cancel;
        private bool _running;
        private readonly CancellationTokenSource _cts = new();

        /// <summary>The exception the work threw, if any (a cancelled user-abort is reported as
        /// DialogResult.Cancel with this left null).</summary>
        internal Exception Error { get; private set; }

        internal UploadProgressForm(string caption, Func<IProgress<double>, CancellationToken, Task> work)
        {
            _work = work;
            Text = "Push to BrariTro";
            AutoScaleMode = AutoScaleMode.Font;
            Font = new System.Drawing.Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;                 // no close box while the push runs
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(420, 120);
            Padding = new Padding(14);

            _label = new Label { Text = caption, Dock = DockStyle.Top, Height = 24 };
            // Maximum of 1000 gives a resolution of 0.1% for progress fractions between 0 and 1.
            _bar = new ProgressBar { Dock = DockStyle.Top, Height = 20, Maximum = 1000 };
            _cancel = new Button { Text = "Cancel", AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _cancel.Location = new System.Drawing.Point(
                ClientSize.Width - Padding.Right - _cancel.PreferredSize.Width,
                ClientSize.Height - Padding.Bottom - _cancel.PreferredSize.Height);
            _cancel.Click += (_, _) =>
            {
                _cancel.Enabled = false;
                _label.Text = "Cancelling…";
                // Cancelling only signals the token; the window stays open until the work observes
                // it and RunAsync ends.
                _cts.Cancel();
            };

            Controls.Add(_cancel);
            Controls.Add(_bar);
            Controls.Add(_label);

            // The work starts on Shown so the window is visible before progress reports arrive.
            Shown += async (_, _) => await RunAsync();
            FormClosing += (_, e) =>
            {
                // Ignore the close while running, allow it once the work is done.
#if NETFRAMEWORK
                // Mono's WinForms closes a modal form as soon as DialogResult is set, before RunAsync
                // clears the flag, so a set result lets the close through.
                if (_running && DialogResult == DialogResult.None) e.Cancel = true;
#else
                if (_running) e.Cancel = true;
#endif
            };
        }

        private async Task RunAsync()
        {
            _running = true;
            // Progress is created on the UI thread, so its callback runs there and may set the bar
            // directly.
            var progress = new Progress<double>(f =>
            {
                // Clamping keeps a fraction below 0 or above 1 from throwing; 0.4567 becomes 456.
                _bar.Value = Math.Clamp((int)(f * _bar.Maximum), 0, _bar.Maximum);
            });
            try
            {
                await _work(progress, _cts.Token);
                DialogResult = DialogResult.OK;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                DialogResult = DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                Error = ex;
                DialogResult = DialogResult.Abort;
            }
            finally
            {
                // The flag is cleared before Close so the FormClosing handler lets this close
                // through.
                _running = false;
            }
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The source is disposed only here, after RunAsync has finished, since closing is
            // blocked until then.
            if (disposing) _cts.Dispose();
            base.Dispose(disposing);
        }
    }
}
