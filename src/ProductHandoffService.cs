/*
 * Writes captures as numbered PNGs into a draft folder under the save folder, then opens that
 * folder and the studio product URL through the shell. The split path gets cut rows from
 * FindSplitRows, which uses UniformRows to find single-colour rows, and cuts the bitmap into bands
 * between consecutive cuts. RunSplitFromFile loads a file and reuses that path. RunHandoff writes
 * only the hero image. The split methods log errors and return a localised failure message, while
 * RunHandoff lets exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>Hands captures to the product studio: a draft folder (01-hero.png, 02-detail.png, …) plus the studio page.</summary>
    internal static class ProductHandoffService
    {
        /// <summary>Cuts a tall product-detail capture into panels, preferring near-uniform rows as the cuts.</summary>
        public static string RunSplitHandoff(IWin32Window owner, Bitmap bmp, int maxPanels)
        {
            try
            {
                List<int> cuts = FindSplitRows(bmp, maxPanels);
                // A null result means the image is too short; no folder is created in that case.
                if (cuts == null) return I18n.T("product_split_too_short");
                string folder = NewDraftFolder();
                int top = 0;
                // Appending the image height closes the last band. With height 3000 and cuts
                // [1000, 2000], the bands are 0–1000, 1000–2000 and 2000–3000, so Count is 3.
                cuts.Add(bmp.Height);
                for (int i = 0; i < cuts.Count; i++)
                {
                    using (Bitmap panel = bmp.Clone(new Rectangle(0, top, bmp.Width, cuts[i] - top), PixelFormat.Format32bppArgb))
                        panel.Save(Path.Combine(folder, PanelName(i)), ImageFormat.Png);
                    top = cuts[i];
                }
                OpenDraft(folder);
                return string.Format(I18n.T("product_split_done"), cuts.Count);
            }
            catch (Exception ex)
            {
                Program.Log("product split: " + ex.Message);
                return I18n.T("product_split_fail");
            }
        }

        public static string RunSplitFromFile(IWin32Window owner, string path, int maxPanels)
        {
            try
            {
                // Copying into a new Bitmap lets the split work on its own bitmap, and the file
                // lock from Image.FromFile ends when both are disposed.
                using (Image img = Image.FromFile(path))
                using (Bitmap bmp = new Bitmap(img))
                    return RunSplitHandoff(owner, bmp, maxPanels);
            }
            catch (Exception ex)
            {
                Program.Log("product split file: " + ex.Message);
                return I18n.T("product_split_fail");
            }
        }

        /// <summary>The snapshot (with none, the newest image in the save folder) as 01-hero.png in a draft folder, opened with the studio.</summary>
        public static string RunHandoff(IWin32Window owner, Bitmap snapshot, string folder)
        {
            Bitmap hero = snapshot;
            if (hero == null)
            {
                string newest = null;
                // Only the top level of the save folder is searched, extensions are compared
                // case-insensitively, and the newest file is chosen by UTC last-write time.
                foreach (string f in Directory.GetFiles(AppSettings.GetSaveFolder()))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if ((ext == ".png" || ext == ".jpg" || ext == ".jpeg") && (newest == null || File.GetLastWriteTimeUtc(f) > File.GetLastWriteTimeUtc(newest)))
                        newest = f;
                }
                if (newest == null) return I18n.T("f6_no_image");
                using (Image img = Image.FromFile(newest)) hero = new Bitmap(img);
            }
            try
            {
                // An empty folder argument gets a fresh timestamped draft folder. A given folder
                // is created if it does not exist.
                if (string.IsNullOrEmpty(folder)) folder = NewDraftFolder();
                Directory.CreateDirectory(folder);
                hero.Save(Path.Combine(folder, PanelName(0)), ImageFormat.Png);
            }
            finally
            {
                // Only a bitmap loaded here is disposed; a snapshot passed in stays owned by the
                // caller.
                if (!ReferenceEquals(hero, snapshot)) hero.Dispose();
            }
            OpenDraft(folder);
            return I18n.T("f7_handoff_done");
        }

        /// <summary>Rows to cut at (panels of about a square, between half and twice the width); null when too short for two panels.</summary>
        internal static List<int> FindSplitRows(Bitmap bmp, int maxPanels)
        {
            int w = bmp.Width, h = bmp.Height;
            // For width 800: minPanel 400, target 800, maxPanel 1600. For width 150: minPanel 100,
            // target 150, maxPanel 300.
            int minPanel = Math.Max(100, w / 2), target = Math.Max(minPanel, w), maxPanel = 2 * target;
            // The height must hold two minimal panels; an 800-wide image needs at least 800 rows.
            if (h < 2 * minPanel || maxPanels < 2) return null;
            int[] uniform = UniformRows(bmp);
            List<int> cuts = new List<int>();
            int y = 0;
            while (cuts.Count < maxPanels - 1 && h - y >= 2 * minPanel)
            {
                // For y = 0, h = 3000, w = 800: lo 400, hi min(2600, 1600) = 1600, want 800. The
                // hi limit keeps the remainder at least minPanel tall.
                int lo = y + minPanel, hi = Math.Min(h - minPanel, y + maxPanel), want = Math.Min(hi, y + target);
                int best = -1;
                // A run of consecutive rows with the same colour key counts as one candidate at
                // its middle row. The candidate nearest want wins, and ties keep the earlier one.
                // Setting r to end skips the rest of the run.
                for (int r = lo; r <= hi; r++)
                {
                    if (uniform[r] < 0) continue;
                    int end = r;
                    while (end + 1 <= hi && uniform[end + 1] == uniform[r]) end++;
                    int mid = (r + end) / 2;
                    if (best < 0 || Math.Abs(mid - want) < Math.Abs(best - want)) best = mid;
                    r = end;
                }
                // With no uniform row in the window, a remainder that fits one maximal panel
                // becomes the last band. Otherwise the cut falls at want.
                if (best < 0)
                {
                    if (h - y <= maxPanel) break;
                    best = want;
                }
                cuts.Add(best);
                y = best;
            }
            // An empty list is possible when the first pass breaks at once, and it is reported as
            // null, the same as too short.
            return cuts.Count == 0 ? null : cuts;
        }

        /// <summary>Per row: its colour (coarse RGB) when all its pixels lie within a small tolerance of the first, else -1.</summary>
        private static int[] UniformRows(Bitmap bmp)
        {
            byte[] px = ImageProductEnhanceService.ReadPixels(bmp);
            int w = bmp.Width;
            int[] u = new int[bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
            {
                // The indexing assumes w*4 bytes per row with no padding and uses each row's first
                // pixel as the reference.
                int row = y * w * 4;
                // The top four bits of bytes 2, 1 and 0 are packed into 12 bits: bytes 0x10, 0x20,
                // 0xF0 give 0xF21. Keys range from 0 to 4095, so -1 can mark a mixed row. Nearby
                // colours share a key and join one run.
                u[y] = (px[row + 2] >> 4 << 8) | (px[row + 1] >> 4 << 4) | (px[row] >> 4);
                for (int x = 1; x < w && u[y] >= 0; x++)
                {
                    // The loop stops at the first pixel that SameColour rejects against the row's
                    // first pixel.
                    if (!ImageProductEnhanceService.SameColour(px, row + x * 4, row)) u[y] = -1;
                }
            }
            return u;
        }

        private static string PanelName(int index)
        {
            // Index 0 gives "01-hero.png" and index 1 gives "02-detail.png". "00" pads to two
            // digits, so from the hundredth panel the names have three digits.
            return (index + 1).ToString("00") + (index == 0 ? "-hero.png" : "-detail.png");
        }

        private static string NewDraftFolder()
        {
            // The millisecond timestamp keeps two handoffs in quick succession in separate
            // folders.
            string folder = Path.Combine(AppSettings.GetSaveFolder(), "product-draft-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void OpenDraft(string folder)
        {
            Program.Log("product draft " + folder);
            // Each open is guarded separately, so a failure to open the folder does not stop the
            // studio page from opening.
            try { ShareService.OpenShell(folder); } catch (Exception ex) { Program.Log("open draft: " + ex.Message); }
            try { ShareService.OpenShell(AppSettings.StudioProductUrl); } catch (Exception ex) { Program.Log("open studio: " + ex.Message); }
        }
    }
}
