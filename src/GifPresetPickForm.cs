/*
 * Shows a modal topmost dialog with one button for each GifPreset in table order, plus a Cancel
 * button; the current default is marked with a star. Clicking a preset stores it in Selected and
 * closes with OK. Cancel or Escape closes with Cancel and leaves Selected at DefaultPreset. Sizes
 * come from UiTheme, and the form height fits the content but is capped by the primary screen's
 * working area, so the list scrolls when needed. FormatPresetLabel and BuildPresetMenu reuse the
 * same labels for a context-menu variant.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>
    /// Dialog listing the GIF capture presets; spacing and widths follow UiTheme metrics.
    /// </summary>
    internal sealed class GifPresetPickForm : Form
    {
        public GifPreset Selected { get; private set; }

        public GifPresetPickForm()
        {
            Selected = GifExportService.DefaultPreset;
            Text = I18n.T("gif_pick_title");
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            UiTheme.ApplyForm(this);

            // Each metric takes whichever is larger, a theme value or a fixed floor, so small
            // theme values cannot collapse the layout.
            int hPad = Math.Max(10, UiTheme.MenuPadX * 2);
            int btnH = Math.Max(UiTheme.BtnH + 8, UiTheme.ScalePx(34));
            int gap = Math.Max(4, UiTheme.MenuMargin + 4);
            int formW = Math.Max(UiTheme.ScalePx(400), UiTheme.BtnMinW * 6);

            var list = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(hPad)
            };
            // The Fill panel is added before the Bottom panel, so the bottom bar is docked first
            // and the list takes the remaining space.
            Controls.Add(list);

            // Leaves room for padding, a vertical scrollbar and 8 px. With formW 400, hPad 10 and
            // a 17 px scrollbar this is 400 − 20 − 17 − 8 = 355, raised to the scaled 280 floor if
            // smaller.
            int contentW = formW - hPad * 2 - SystemInformation.VerticalScrollBarWidth - 8;
            if (contentW < UiTheme.ScalePx(280))
            {
                contentW = UiTheme.ScalePx(280);
            }

            var hint = new Label
            {
                Left = 0,
                Top = 0,
                Width = contentW,
                AutoSize = false,
                Height = UiTheme.ScalePx(48),
                Text = I18n.T("gif_pick_tip"),
                ForeColor = Color.DimGray,
                Font = UiTheme.Hint
            };
            list.Controls.Add(hint);

            int y = hint.Bottom + gap;
            foreach (var p in GifExportService.Presets)
            {
                // Copying into a local gives each item its own value. Button clicks read the
                // preset back from Tag.
                GifPreset preset = p;
                string label = FormatPresetLabel(preset);
                if (preset.Id == GifExportService.DefaultPreset.Id)
                {
                    label = "★ " + label;
                }

                var measured = TextRenderer.MeasureText(
                    label,
                    UiTheme.Ui,
                    new Size(contentW - 16, 0),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                int minPresetH = btnH;
                // Rows grow to fit wrapped text plus 12 scaled px, but are never shorter than
                // btnH, so long localized labels stay fully visible.
                int rowH = Math.Max(minPresetH, measured.Height + UiTheme.ScalePx(12));
                var btn = new Button
                {
                    Left = 0,
                    Top = y,
                    Width = contentW,
                    Height = rowH,
                    Text = label,
                    TextAlign = ContentAlignment.MiddleLeft,
                    FlatStyle = FlatStyle.System,
                    Tag = preset,
                    Font = UiTheme.Ui,
                    AutoEllipsis = false,
                    Padding = new Padding(UiTheme.MenuPadX, 2, UiTheme.MenuPadX, 2)
                };
                btn.Click += delegate(object s, EventArgs e)
                {
                    // Tag holds a boxed copy of the struct, so Selected receives the preset value
                    // as it was when the list was built.
                    Selected = (GifPreset)((Button)s).Tag;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                list.Controls.Add(btn);
                y += rowH + gap;
            }

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = UiTheme.BtnH + hPad * 2,
                Padding = new Padding(hPad, hPad / 2, hPad, hPad / 2)
            };
            var cancel = new Button
            {
                Text = I18n.T("btn_cancel"),
                DialogResult = DialogResult.Cancel,
                Font = UiTheme.Ui,
                Dock = DockStyle.Right,
                Width = Math.Max(UiTheme.BtnMinW + 20, UiTheme.ScalePx(100)),
                Height = UiTheme.BtnH
            };
            bottom.Controls.Add(cancel);
            Controls.Add(bottom);
            // Setting CancelButton makes Escape close the dialog with Cancel, the same as clicking
            // the button.
            CancelButton = cancel;

            Rectangle wa;
            try
            {
                wa = Screen.PrimaryScreen.WorkingArea;
            }
            catch
            {
                // If the working area cannot be read, a fixed 1280 × 720 area is used for the size
                // caps.
                wa = new Rectangle(0, 0, 1280, 720);
            }
            // y already ends just past the last row and its gap. Adding the bottom bar and padding
            // gives the height that avoids scrolling, and the working-area cap then limits it.
            int wantH = y + bottom.Height + hPad * 2;
            int maxH = Math.Max(UiTheme.ScalePx(280), wa.Height - UiTheme.ScalePx(48));
            int formH = Math.Min(wantH, maxH);
            int maxW = Math.Max(UiTheme.ScalePx(360), wa.Width - UiTheme.ScalePx(32));
            int formW2 = Math.Min(
                formW + SystemInformation.VerticalScrollBarWidth,
                maxW);
            ClientSize = new Size(formW2, formH);
            MinimumSize = new Size(UiTheme.ScalePx(320), UiTheme.ScalePx(240));
        }

        /// <summary>
        /// Uses a localized description keyed by "gif_use_" plus the id. When the lookup is empty
        /// or returns the key itself, the raw id is used. The formatted text gets seconds, fps, raw
        /// frame count and description, followed by a fixed suffix.
        /// </summary>
        public static string FormatPresetLabel(GifPreset p)
        {
            string desc = I18n.T("gif_use_" + p.Id);
            if (string.IsNullOrEmpty(desc) || desc == "gif_use_" + p.Id)
            {
                desc = p.Id;
            }
            return string.Format(I18n.T("gif_preset_fmt"), p.Seconds, p.Fps, p.FrameCount, desc)
                + " · 1:1 무손실";
        }

        /// <summary>
        /// Builds the same starred list as the dialog but as a context menu. The caller owns the
        /// menu and receives the picked preset through onPick; a null onPick makes items do
        /// nothing.
        /// </summary>
        public static ContextMenuStrip BuildPresetMenu(Action<GifPreset> onPick)
        {
            var m = new ContextMenuStrip();
            UiTheme.ApplyContextMenu(m);
            string defId = GifExportService.DefaultPreset.Id;
            foreach (var p in GifExportService.Presets)
            {
                // Each handler captures its own local copy, so every item reports the preset it
                // was built for.
                GifPreset preset = p;
                string label = FormatPresetLabel(preset);
                if (preset.Id == defId)
                {
                    label = "★ " + label;
                }
                var item = new ToolStripMenuItem(label);
                item.Click += delegate
                {
                    if (onPick != null)
                    {
                        onPick(preset);
                    }
                };
                m.Items.Add(item);
            }
            return m;
        }
    }
}
