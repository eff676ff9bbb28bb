/*
 * Shows a capture at full size in a scrolling panel and edits it through a menu whose items, built
 * by Item, all act on the one current bitmap held in _image. Product-look edits swap in a new
 * bitmap from ImageProductEnhanceService and push the old one onto _undo, and Undo swaps it back.
 * Save, SaveAs, Copy and OCR read whatever _image holds when clicked. The form owns every bitmap
 * it holds and disposes them all when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>The capture in its own window at 100 %: save, copy, OCR, product look, undo.</summary>
    internal sealed class EditorForm : Form
    {
        /// <summary>
        /// The bitmap on screen, owned by the form and replaced through SetImage after each look or
        /// undo.
        /// </summary>
        private Bitmap _image;
        /// <summary>
        /// Earlier images with the newest on top; a pop makes one current again, and any still here
        /// are disposed on close.
        /// </summary>
        private readonly Stack<Bitmap> _undo = new Stack<Bitmap>();
        private readonly PictureBox _view;
        private readonly Label _status;

        public EditorForm(Bitmap bitmap)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // Cloned so the caller may dispose its own bitmap once the constructor returns, as the
            // after-capture flow does.
            _image = (Bitmap)bitmap.Clone();
            Text = string.Format(I18n.T("editor_window_title"), AppSettings.VersionDisplayShort);
            UiTheme.ApplyForm(this);
            try { AppIcon.ApplyTo(this); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            // Lets the form's KeyDown handler see Escape before the focused child control does.
            KeyPreview = true;
            Size = ResponsiveLayout.PreferredMainSize(this);

            MenuStrip menu = new MenuStrip { Font = UiTheme.Ui };
            menu.Items.Add(Item("editor_save", Keys.Control | Keys.S, Save));
            menu.Items.Add(Item("editor_save_as", Keys.Control | Keys.Shift | Keys.S, SaveAs));
            menu.Items.Add(Item("editor_copy", Keys.Control | Keys.C, Copy));
            // The delegate reads _image at click time, so OCR runs on the current edited image,
            // not on the bitmap passed in.
            menu.Items.Add(Item("editor_ocr", Keys.None, delegate { OcrEditForm.ShowForBitmap(this, _image); }));
            ToolStripMenuItem look = new ToolStripMenuItem(I18n.T("tip_product_photo"));
            look.DropDownItems.Add(Item("editor_light_l1", Keys.Control | Keys.D1, delegate { ApplyLook(false, false, 1, "editor_light"); }));
            look.DropDownItems.Add(Item("editor_light_l2", Keys.Control | Keys.D2, delegate { ApplyLook(false, false, 2, "editor_light"); }));
            look.DropDownItems.Add(Item("editor_light_l3", Keys.Control | Keys.D3, delegate { ApplyLook(false, false, 3, "editor_light"); }));
            look.DropDownItems.Add(Item("editor_trim_margins", Keys.Control | Keys.Shift | Keys.T, delegate { ApplyLook(true, false, 0, "editor_trim"); }));
            look.DropDownItems.Add(Item("editor_whiten_bg", Keys.Control | Keys.Shift | Keys.W, delegate { ApplyLook(false, true, 0, "editor_whiten"); }));
            // One step that combines trim, whiten and light level 1.
            look.DropDownItems.Add(Item("editor_product_pack", Keys.Control | Keys.D0, delegate { ApplyLook(true, true, 1, "editor_product_pack"); }));
            menu.Items.Add(look);
            menu.Items.Add(Item("editor_undo", Keys.Control | Keys.Z, Undo));
            menu.Items.Add(Item("editor_help", Keys.F1, delegate { using (HelpForm h = new HelpForm()) h.ShowDialog(this); }));
            menu.Items.Add(Item("editor_close", Keys.None, Close));
            MainMenuStrip = menu;

            _view = new PictureBox { SizeMode = PictureBoxSizeMode.AutoSize, Image = _image, Location = Point.Empty };
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(60, 62, 68) };
            scroll.Controls.Add(_view);
            _status = new Label { Dock = DockStyle.Bottom, Height = UiTheme.ScalePx(24), TextAlign = ContentAlignment.MiddleLeft, Text = I18n.T("editor_status_hint") };
            Controls.Add(scroll);
            Controls.Add(_status);
            // The menu is added last so that, with docking done in reverse order, it takes the top
            // edge first, the status label the bottom, and the scroll panel fills the rest.
            Controls.Add(menu);
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); e.SuppressKeyPress = true; } };
            FormClosed += delegate
            {
                // Detached first so the PictureBox no longer refers to the bitmap disposed on the
                // next line.
                _view.Image = null;
                _image.Dispose();
                foreach (Bitmap b in _undo) b.Dispose();
            };
        }

        private static ToolStripMenuItem Item(string key, Keys keys, Action click)
        {
            // ShortcutKeys keeps the chord working while ShowShortcutKeys hides its text in the
            // menu.
            ToolStripMenuItem item = new ToolStripMenuItem(I18n.T(key)) { ShortcutKeys = keys, ShowShortcutKeys = false };
            item.Click += delegate { click(); };
            return item;
        }

        private void SetImage(Bitmap next)
        {
            // The previous image is not disposed here; callers either keep it on _undo or dispose
            // it themselves.
            _image = next;
            _view.Image = next;
        }

        /// <summary>The product look through ImageProductEnhanceService; a status from the key prefix (_done / _fail, editor_trim_none).</summary>
        internal void ApplyLook(bool trim, bool whiten, int light, string keyPrefix)
        {
            try
            {
                Bitmap next = ImageProductEnhanceService.EnhanceProductCut(_image, trim, whiten, light);
                // A result that is the same reference as the input means the service changed
                // nothing, so nothing goes onto the undo stack.
                if (ReferenceEquals(next, _image))
                {
                    // A trim-only request that changed nothing reports that there were no margins;
                    // any other no-change result reports failure for that prefix.
                    _status.Text = I18n.T(trim && !whiten && light == 0 ? "editor_trim_none" : keyPrefix + "_fail");
                    return;
                }
                _undo.Push(_image);
                SetImage(next);
                // The light level fills the {0} slot of the done text, for example 2 for the
                // second light item.
                _status.Text = string.Format(I18n.T(keyPrefix + "_done"), light);
            }
            catch (Exception ex)
            {
                Program.Log("editor look: " + ex.Message);
                _status.Text = I18n.T(keyPrefix + "_fail");
            }
        }

        internal void Undo()
        {
            if (_undo.Count == 0) { _status.Text = I18n.T("editor_nothing_undo"); return; }
            Bitmap current = _image;
            SetImage(_undo.Pop());
            // The replaced image is no longer on the stack or on screen, so it is disposed here.
            current.Dispose();
            _status.Text = I18n.T("editor_undo");
        }

        internal void Save()
        {
            try { _status.Text = string.Format(I18n.T("editor_saved"), CaptureSaveService.QuickSave(_image, "screenshot")); }
            catch (Exception ex) { _status.Text = string.Format(I18n.T("editor_save_fail"), ex.Message); }
        }

        private void SaveAs()
        {
            // The default name carries the current time to the second.
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg", FileName = "screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png" })
            {
                try { dlg.InitialDirectory = AppSettings.GetSaveFolder(); } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Only a name ending in .jpg, in any case, writes JPEG; every other name,
                    // .jpeg included, writes PNG.
                    _image.Save(dlg.FileName, dlg.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Jpeg : ImageFormat.Png);
                    _status.Text = string.Format(I18n.T("editor_saved"), dlg.FileName);
                }
                catch (Exception ex) { _status.Text = string.Format(I18n.T("editor_save_fail"), ex.Message); }
            }
        }

        private void Copy()
        {
            // The clipboard gets a separate copy of the current image rather than _image itself.
            try { Clipboard.SetImage(new Bitmap(_image)); _status.Text = I18n.T("editor_copied"); }
            catch (Exception ex) { _status.Text = ex.Message; }
        }
    }
}
