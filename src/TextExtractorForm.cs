/*
 * Hosts the text extraction overlay from an invisible form and copies the overlay's outcome into
 * its own properties. When the form is shown it becomes fully transparent, queues a call that runs
 * the overlay modally, copies Completed, LastStatus and ExtractedText, and then closes itself with
 * OK or Cancel to match Completed.
 */
using System;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>
    /// Thin alias — same interaction as <see cref="LightshotOverlayForm"/> in TextExtract mode.
    /// Kept for compile/API compat.
    /// </summary>
    [Obsolete("Use LightshotOverlayForm(OverlayMode.TextExtract). Not used by MainForm.")]
    internal sealed class TextExtractorForm : Form
    {
        public bool Completed { get; private set; }
        public string LastStatus { get; private set; }
        public string ExtractedText { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Zero opacity keeps this host form invisible while the overlay runs.
            Opacity = 0;
            // BeginInvoke defers the overlay until the Shown handling returns, so the modal dialog
            // starts from the message loop rather than inside the event.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    using (LightshotOverlayForm overlay = new LightshotOverlayForm(OverlayMode.TextExtract))
                    {
                        overlay.ShowDialog();
                        Completed = overlay.Completed;
                        LastStatus = overlay.LastStatus;
                        ExtractedText = overlay.ExtractedText;
                    }
                }
                finally
                {
                    // Runs even when the overlay throws, so the host still closes; Completed then
                    // keeps its last value and the result is Cancel unless it was already true.
                    DialogResult = Completed ? DialogResult.OK : DialogResult.Cancel;
                    Close();
                }
            }));
        }
    }
}
