/*
 * Drives EditorForm through its menu shortcuts and reads its private state by reflection to check
 * product packing, undo, trim and save. A second test checks that the help text has every
 * placeholder filled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CaptureToText.Tests
{
    public class EditorTests
    {
        private static T Field<T>(object o, string name)
        {
            // GetField returns null for an unknown name, so a renamed field shows up here as a
            // NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Press(EditorForm editor, Keys keys)
        {
            // Searches the top-level menu items and one level of their drop-downs for the
            // shortcut, then clicks that item. First throws if no item has the shortcut.
            ToolStripMenuItem item = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                .SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>()))
                .First(i => i.ShortcutKeys == keys);
            item.PerformClick();
        }

        [Fact]
        public void ProductPackChangesTheImageAndUndoBringsItBack()
        {
            using (Bitmap src = new Bitmap(120, 90))
            {
                using (Graphics g = Graphics.FromImage(src))
                {
                    g.Clear(Color.FromArgb(241, 240, 238));
                    g.FillRectangle(Brushes.SteelBlue, 30, 20, 50, 40);
                }
                using (EditorForm editor = new EditorForm(src))
                {
                    // The source is a near-white background with a 50×40 steel-blue block, so
                    // packing down to the product gives exactly 50×40.
                    Press(editor, Keys.Control | Keys.D0);
                    Bitmap packed = Field<Bitmap>(editor, "_image");
                    Assert.Equal(new Size(50, 40), packed.Size);
                    Assert.Equal(I18n.T("editor_product_pack_done"), Field<Label>(editor, "_status").Text);

                    Press(editor, Keys.Control | Keys.Z);
                    Bitmap back = Field<Bitmap>(editor, "_image");
                    Assert.Equal(src.Size, back.Size);
                    Assert.Equal(src.GetPixel(5, 5), back.GetPixel(5, 5));
                    // A second undo finds the history empty and reports that nothing is left to
                    // undo.
                    Press(editor, Keys.Control | Keys.Z);
                    Assert.Equal(I18n.T("editor_nothing_undo"), Field<Label>(editor, "_status").Text);

                    Press(editor, Keys.Control | Keys.Shift | Keys.T);
                    // The first trim crops the restored 120×90 image. The second finds no uniform
                    // border left and reports that, and the save below confirms 50×40.
                    Press(editor, Keys.Control | Keys.Shift | Keys.T);
                    Assert.Equal(I18n.T("editor_trim_none"), Field<Label>(editor, "_status").Text);

                    string[] before = Directory.GetFiles(AppSettings.GetSaveFolder(), "screenshot-*");
                    Press(editor, Keys.Control | Keys.S);
                    // Comparing the listings before and after isolates the file this save wrote;
                    // Single fails if none or several appeared.
                    string saved = Directory.GetFiles(AppSettings.GetSaveFolder(), "screenshot-*").Except(before).Single();
                    using (Bitmap onDisk = new Bitmap(saved))
                        Assert.Equal(new Size(50, 40), onDisk.Size);
                }
            }
        }

        [Fact]
        public void HelpBodyHasTheHotkeysAndFoldersFilledIn()
        {
            AppSettings.HotkeyRegion = "Ctrl+F9";
            string body = HelpForm.BodyText();
            Assert.Contains("Ctrl+F9", body);
            Assert.Contains(AppSettings.HotkeyOcr, body);
            Assert.Contains(AppSettings.GetOriginalsFolder(), body);
            // No brace left means every placeholder in the help template was replaced.
            Assert.DoesNotContain("{", body);
            AppSettings.HotkeyRegion = "PrintScreen";
        }
    }
}
