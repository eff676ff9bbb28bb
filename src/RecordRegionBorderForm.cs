using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>The red frame around a recording region, drawn just outside it so frames do not contain it.
    /// This form is the top edge; it shows the other three edges as owned strips (no window shape needed).</summary>
    internal sealed class RecordRegionBorderForm : Form
    {
        private const int Thickness = 3;
        private readonly Rectangle[] _otherEdges;

        public RecordRegionBorderForm(Rectangle region)
            : this(new Rectangle(region.Left - Thickness, region.Top - Thickness, region.Width + 2 * Thickness, Thickness), true)
        {
            _otherEdges = new[]
            {
                new Rectangle(region.Left - Thickness, region.Bottom, region.Width + 2 * Thickness, Thickness),
                new Rectangle(region.Left - Thickness, region.Top, Thickness, region.Height),
                new Rectangle(region.Right, region.Top, Thickness, region.Height)
            };
        }

        private RecordRegionBorderForm(Rectangle edge, bool strip)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Red;
            MinimumSize = Size.Empty;
            Bounds = edge;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_otherEdges == null) return;
            foreach (Rectangle r in _otherEdges)
            {
                RecordRegionBorderForm edge = new RecordRegionBorderForm(r, true);
                edge.Show(this);
                edge.Bounds = r;
            }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
    }

    internal static class RecordArming
    {
        /// <summary>Time for the red border to reach the screen before the first frame.</summary>
        public const int BorderSettleMs = 150;

        public static void WaitAfterRedBorder(Form border)
        {
            int until = Environment.TickCount + BorderSettleMs;
            while (Environment.TickCount < until)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }
    }
}
