/*
 * Loads a UI font family and a Hangul-capable family, then builds the shared Font properties and
 * DPI-scaled pixel sizes that other code reads and applies to controls. Font files come from a
 * "fonts" folder found next to the executable or one or two levels above it. They are added to a
 * private collection. Installed system fonts fill in for anything missing, and a chain of
 * fallbacks runs down to the generic families. The static constructor builds everything once.
 * EnsureUsableFonts and ReloadFromSettings reset the cached state so ApplyScaleFonts rebuilds, and
 * the Apply* helpers push fonts and sizes onto forms, buttons, menus and control trees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>디자인 토큰 + 폰트 팩 로딩</summary>
    internal static class UiTheme
    {
        private const string FixedPackId = "pretendard";

        /// <summary>
        /// Sizes in pixels at 96 DPI; the matching properties below pass them through Fixed to get
        /// device pixels.
        /// </summary>
        public const int RowDesign = 26;
        public const int BtnHDesign = 28;
        public const int BtnMinWDesign = 68;
        public const int MenuPadXDesign = 8;
        public const int MenuMarginDesign = 2;
        public const int MenuBarPadVDesign = 6;
        public const int ToolBtnDesign = 40;
        public const int ActionBtnWDesign = 44;
        public const int ActionBtnHDesign = 40;
        public const int IconPxDesign = 30;
        public const int RailWDesign = 44;
        /// <summary>
        /// Point sizes; these are not run through Fixed, since point-sized fonts already follow the
        /// DPI.
        /// </summary>
        public const float MenuFontPt = 9f;
        public const float HintFontPt = 8.25f;
        public const float TitleFontPt = 11f;
        public const float MonoFontPt = 8.5f;

        private static PrivateFontCollection _privateFonts;
        /// <summary>
        /// Unmanaged buffers handed to AddMemoryFont; they are kept here because the collection
        /// reads font data from them after the call returns.
        /// </summary>
        private static readonly List<IntPtr> _fontMem = new List<IntPtr>();
        private static FontFamily _uiFamily;
        private static FontFamily _ocrFamily;
        /// <summary>
        /// Set only by ApplyScaleFonts once a full set of fonts has been assigned; EnsureFonts
        /// returns early while it is true.
        /// </summary>
        private static bool _fontsReady;
        /// <summary>
        /// Size the fonts were last built at; -1 never matches MenuFontPt, so resetting to it
        /// forces the next ApplyScaleFonts to rebuild.
        /// </summary>
        private static float _lastFontPt = -1f;

        public static Font Ui { get; private set; }
        public static Font MenuBar { get; private set; }
        public static Font Hint { get; private set; }
        public static Font Title { get; private set; }
        public static Font Mono { get; private set; }
        public static Font Badge { get; private set; }
        public static Font OcrPad { get; private set; }

        public static bool FixedChrome { get { return true; } }
        public static int Row { get { return Fixed(RowDesign); } }
        public static int BtnH { get { return Fixed(BtnHDesign); } }
        public static int ToolBtn { get { return Fixed(ToolBtnDesign); } }
        public static int ActionBtnW { get { return Fixed(ActionBtnWDesign); } }
        public static int ActionBtnH { get { return Fixed(ActionBtnHDesign); } }
        public static int IconPx { get { return Fixed(IconPxDesign); } }
        public static int RailW { get { return Fixed(RailWDesign); } }
        public static int MenuBarPadV { get { return Fixed(MenuBarPadVDesign); } }
        public static int BtnMinW { get { return Fixed(BtnMinWDesign); } }
        public static int MenuPadX { get { return Fixed(MenuPadXDesign); } }
        public static int MenuMargin { get { return Fixed(MenuMarginDesign); } }

        /// <summary>
        /// Scales a 96-DPI design size by the current DPI, with the factor clamped to 1–2.5 and a
        /// result of at least 1. Example: at 144 DPI the scale is 1.5, so RowDesign 26 becomes 39.
        /// At 72 DPI the scale of 0.75 is raised to 1, so sizes never shrink. At 240 DPI BtnHDesign
        /// 28 becomes 70. Any failure reading the DPI gives scale 1.
        /// </summary>
        private static int Fixed(int design)
        {
            if (design < 1) return 1;
            float scale = 1f;
            try
            {
                int dpi = ResponsiveLayout.Dpi;
                // A DPI below 72 is treated as 96, so scale becomes 1.
                if (dpi < 72) dpi = 96;
                scale = dpi / 96f;
                if (scale < 1f) scale = 1f;
                if (scale > 2.5f) scale = 2.5f;
            }
            catch { scale = 1f; }
            // Math.Round uses banker's rounding: at 120 DPI the scale is 1.25, so 26 gives 32.5,
            // which rounds to 32, not 33.
            return Math.Max(1, (int)Math.Round((double)(design * scale)));
        }

        private static readonly string[] BundledFiles = new[]
        {
            "Pretendard-Regular.otf","Pretendard-Medium.otf","Pretendard-Bold.otf"
        };

        private static readonly string[] LookalikeFiles = new[]
        {
            "NotoSansCJK-Regular.ttc","NanumBarunGothic.ttf","NanumGothic.ttf",
            "NanumMyeongjo.ttf","D2Coding.ttf"
        };

        private static readonly string[] HangulFamilyPrefer = new[]
        {
            "Noto Sans CJK KR","Noto Sans CJK","NanumBarunGothic","나눔바른고딕",
            "NanumGothic","나눔고딕","Malgun Gothic","맑은 고딕","Gulim","굴림"
        };

        private static readonly string[] SystemFallbackNames = new[]
        {
            "Pretendard","Noto Sans CJK KR","NanumBarunGothic","Malgun Gothic","맑은 고딕","Gulim","Segoe UI"
        };

        /// <summary>
        /// Builds the fonts before any member of the class is used.
        /// </summary>
        static UiTheme() { EnsureFonts(); }

        public static void EnsureFonts()
        {
            if (_fontsReady) return;
            LoadFixedPretendard();
            ApplyScaleFonts();
        }

        /// <summary>
        /// Rebuilds all seven shared fonts. If the main build throws, every property points at one
        /// system font. Replaced fonts are passed to SafeDisposeFont, which keeps usable ones
        /// alive.
        /// </summary>
        public static void ApplyScaleFonts()
        {
            EnsureFamily();
            float em = MenuFontPt;
            // Because em is always MenuFontPt, a later call only rebuilds after _lastFontPt has
            // been reset or after Ui became unusable. For example, with _lastFontPt at -1, |9 -
            // (-1)| = 10 exceeds 0.05, so the rebuild runs.
            if (_fontsReady && Math.Abs(em - _lastFontPt) < 0.05f && IsFontUsable(Ui)) return;
            // The previous fonts are captured so the finally block can compare them with their
            // replacements and dispose them.
            Font oldUi = Ui, oldMenu = MenuBar, oldHint = Hint, oldTitle = Title, oldMono = Mono, oldBadge = Badge, oldOcr = OcrPad;
            try
            {
                Ui = Make(em, FontStyle.Regular);
                MenuBar = Make(em, FontStyle.Regular);
                Hint = Make(HintFontPt, FontStyle.Regular);
                Title = Make(TitleFontPt, FontStyle.Bold);
                try
                {
                    // The OCR family is tried at title size. Unusable or throwing results fall
                    // back to the UI family via Make.
                    OcrPad = _ocrFamily != null
                        ? new Font(_ocrFamily, TitleFontPt, FontStyle.Regular, GraphicsUnit.Point)
                        : Make(TitleFontPt, FontStyle.Regular);
                    if (!IsFontUsable(OcrPad))
                    {
                        try { if (OcrPad != null) OcrPad.Dispose(); } catch { }
                        OcrPad = Make(TitleFontPt, FontStyle.Regular);
                    }
                }
                catch { OcrPad = Make(TitleFontPt, FontStyle.Regular); }
                try
                {
                    // _ocrFamily defaults to the UI family when no Hangul family was chosen, so
                    // the Consolas branch only runs if both are null. A failure or unusable result
                    // drops to the generic monospace family.
                    Mono = _ocrFamily != null
                        ? new Font(_ocrFamily, MonoFontPt, FontStyle.Regular, GraphicsUnit.Point)
                        : new Font("Consolas", MonoFontPt, FontStyle.Regular, GraphicsUnit.Point);
                    if (!IsFontUsable(Mono)) throw new InvalidOperationException("mono");
                }
                catch { Mono = new Font(FontFamily.GenericMonospace, MonoFontPt, FontStyle.Regular, GraphicsUnit.Point); }
                // Badge is a bold copy of whichever Mono was chosen.
                try { Badge = new Font(Mono, FontStyle.Bold); } catch { Badge = Make(MonoFontPt, FontStyle.Bold); }
                // Only the four UI-family fonts switch to Segoe UI here; OcrPad, Mono and Badge
                // keep what they got above.
                if (!IsFontUsable(Ui))
                {
                    Ui = new Font("Segoe UI", em, FontStyle.Regular, GraphicsUnit.Point);
                    MenuBar = new Font("Segoe UI", em, FontStyle.Regular, GraphicsUnit.Point);
                    Hint = new Font("Segoe UI", HintFontPt, FontStyle.Regular, GraphicsUnit.Point);
                    Title = new Font("Segoe UI", TitleFontPt, FontStyle.Bold, GraphicsUnit.Point);
                    Program.Log("ApplyScaleFonts: fell back to Segoe UI");
                }
                _lastFontPt = em;
                _fontsReady = true;
            }
            catch (Exception ex)
            {
                try { Program.Log("ApplyScaleFonts: " + ex.Message); } catch { }
                try
                {
                    // Every property shares this one instance, and _fontsReady is still set so
                    // later calls do not loop on the failure.
                    Ui = SystemFonts.MessageBoxFont ?? new Font("Segoe UI", 9f);
                    MenuBar = Ui; Hint = Ui; Title = Ui; Mono = Ui; Badge = Ui; OcrPad = Ui;
                    _fontsReady = true;
                }
                catch { }
            }
            finally
            {
                SafeDisposeFont(oldUi, Ui); SafeDisposeFont(oldMenu, MenuBar); SafeDisposeFont(oldHint, Hint);
                SafeDisposeFont(oldTitle, Title); SafeDisposeFont(oldMono, Mono); SafeDisposeFont(oldBadge, Badge); SafeDisposeFont(oldOcr, OcrPad);
            }
        }

        private static void SafeDisposeFont(Font oldF, Font keep)
        {
            // A usable font may still be set on live controls: leave it to the GC.
            if (oldF == null || ReferenceEquals(oldF, keep) || IsFontUsable(oldF)) return;
            // System-owned fonts are never disposed here, even when they test as unusable.
            try { if (ReferenceEquals(oldF, SystemFonts.DefaultFont) || ReferenceEquals(oldF, SystemFonts.MessageBoxFont) || ReferenceEquals(oldF, SystemFonts.MenuFont)) return; } catch { }
            try { oldF.Dispose(); } catch { }
        }

        public static bool IsFontUsable(Font f)
        {
            if (f == null) return false;
            // A font counts as usable when its size is in (0, 200] and its line height is strictly
            // between 0.5 and 400; any exception counts as unusable.
            try { if (f.Size <= 0f || f.Size > 200f) return false; float h = f.GetHeight(); return h > 0.5f && h < 400f; } catch { return false; }
        }

        /// <summary>
        /// Only Ui, MenuBar and Hint are checked. When one fails, the cached state is cleared so
        /// ApplyScaleFonts cannot take its early return. The family is reloaded only when the
        /// collection or the family is missing.
        /// </summary>
        public static void EnsureUsableFonts()
        {
            EnsureFonts();
            if (!IsFontUsable(Ui) || !IsFontUsable(MenuBar) || !IsFontUsable(Hint))
            {
                _fontsReady = false; _lastFontPt = -1f;
                try { if (_privateFonts == null || _uiFamily == null) { _uiFamily = null; LoadFixedPretendard(); } } catch { }
                ApplyScaleFonts();
            }
        }

        /// <summary>
        /// Unlike EnsureUsableFonts, this always resets and rebuilds, even when the current fonts
        /// test as usable.
        /// </summary>
        public static void ReloadFromSettings()
        {
            _fontsReady = false; _lastFontPt = -1f;
            if (_privateFonts == null || _uiFamily == null) LoadFixedPretendard();
            ApplyScaleFonts();
        }

        private static void EnsureFamily()
        {
            if (_uiFamily != null && _privateFonts != null) return;
            // A family left without its collection is cleared, so LoadFixedPretendard does not
            // return early and loads it again.
            if (_uiFamily != null && _privateFonts == null) _uiFamily = null;
            LoadFixedPretendard();
        }

        /// <summary>
        /// Order matters here. Bundled files set the UI family, lookalike files set the OCR family,
        /// and installed fonts fill a missing UI family. The OCR family then defaults to the UI
        /// family. Any exception clears the UI family so the next EnsureFamily retries.
        /// </summary>
        private static void LoadFixedPretendard()
        {
            try
            {
                if (_uiFamily != null && _privateFonts != null) return;
                if (_privateFonts == null) _uiFamily = null;
                TryLoadBundledFiles(BundledFiles);
                LoadLookalikeFonts();
                if (_uiFamily == null) _uiFamily = FirstAvailableFamily(SystemFallbackNames);
                if (_ocrFamily == null) _ocrFamily = _uiFamily;
                try { Program.Log("UI font fixed pack=" + FixedPackId + " family=" + (_uiFamily != null ? _uiFamily.Name : "?") + " " + ResponsiveLayout.Describe()); } catch { }
            }
            catch (Exception ex) { try { Program.Log("font load: " + ex.Message); } catch { } _uiFamily = null; }
        }

        /// <summary>
        /// The size is clamped to 6–48 pt. The UI family is tried first and discarded if unusable,
        /// then Malgun Gothic, then the generic sans-serif family. The result is always a new
        /// instance.
        /// </summary>
        private static Font Make(float em, FontStyle style)
        {
            if (em < 6f) em = 6f;
            if (em > 48f) em = 48f;
            try
            {
                if (_uiFamily != null)
                {
                    Font f = new Font(_uiFamily, em, style, GraphicsUnit.Point);
                    if (IsFontUsable(f)) return f;
                    try { f.Dispose(); } catch { }
                }
            }
            catch { }
            try { return new Font("Malgun Gothic", em, style, GraphicsUnit.Point); }
            catch { return new Font(FontFamily.GenericSansSerif, em, style, GraphicsUnit.Point); }
        }

        /// <summary>
        /// A requested name is accepted when the resolved family or font name matches it, ignoring
        /// case. It is also accepted when the resolved family name contains any listed name. For
        /// example, asking for "Noto Sans CJK" and resolving to "Noto Sans CJK KR" passes. A name
        /// that resolves to an unrelated family is skipped. If nothing matches, the generic
        /// sans-serif family is returned, so the result is never null.
        /// </summary>
        private static FontFamily FirstAvailableFamily(params string[] names)
        {
            foreach (string n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                try
                {
                    using (Font f = new Font(n, 9f, FontStyle.Regular, GraphicsUnit.Point))
                    {
                        if (f.FontFamily == null) continue;
                        string got = f.FontFamily.Name ?? "";
                        if (string.Equals(got, n, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)) return f.FontFamily;
                        foreach (string p in names)
                            if (!string.IsNullOrEmpty(p) && got.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                                return f.FontFamily;
                    }
                }
                catch { }
            }
            return FontFamily.GenericSansSerif;
        }

        /// <summary>
        /// No collection is created when the fonts folder is missing. Otherwise a fresh collection
        /// is created, and the UI family is the first family containing "Pretendard", falling back
        /// to the first family loaded.
        /// </summary>
        private static void TryLoadBundledFiles(string[] files)
        {
            string dir = FontsDirectory();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            _privateFonts = new PrivateFontCollection();
            int loaded = 0;
            foreach (string fname in files)
            {
                string path = Path.Combine(dir, fname);
                if (File.Exists(path) && AddFontFileSafe(path)) loaded++;
            }
            if (loaded > 0 && _privateFonts.Families != null && _privateFonts.Families.Length > 0)
            {
                _uiFamily = PreferFamily("Pretendard", _privateFonts.Families[0]);
                try { Program.Log("bundled fonts x" + loaded + " family=" + _uiFamily.Name + " dir=" + dir); } catch { }
            }
        }

        /// <summary>
        /// Reuses the collection from TryLoadBundledFiles, adding to it. The OCR family follows the
        /// Hangul preference list, and PreferHangulFamily falls back to installed fonts and finally
        /// to generic sans-serif.
        /// </summary>
        private static void LoadLookalikeFonts()
        {
            string dir = FontsDirectory();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            if (_privateFonts == null) _privateFonts = new PrivateFontCollection();
            int loaded = 0;
            foreach (string fname in LookalikeFiles)
            {
                string path = Path.Combine(dir, fname);
                if (File.Exists(path) && AddFontFileSafe(path)) loaded++;
            }
            if (_privateFonts.Families != null)
            {
                _ocrFamily = PreferHangulFamily();
                if (_ocrFamily == null && _privateFonts.Families.Length > 0) _ocrFamily = _uiFamily ?? _privateFonts.Families[0];
            }
            try { Program.Log("ocr lookalike fonts x" + loaded + " ocrFamily=" + (_ocrFamily != null ? _ocrFamily.Name : "?")); } catch { }
        }

        /// <summary>
        /// Matches by substring, ignoring case, and returns the first hit in collection order.
        /// </summary>
        private static FontFamily PreferFamily(string want, FontFamily fallback)
        {
            if (_privateFonts == null || _privateFonts.Families == null) return fallback;
            foreach (FontFamily f in _privateFonts.Families)
                if (f != null && !string.IsNullOrEmpty(f.Name) && f.Name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) return f;
            return fallback;
        }

        /// <summary>
        /// The outer loop follows preference order, so an earlier name wins even if a later one is
        /// loaded privately. Installed fonts are only consulted after no private family matched any
        /// name.
        /// </summary>
        private static FontFamily PreferHangulFamily()
        {
            for (int k = 0; k < HangulFamilyPrefer.Length; k++)
            {
                FontFamily ff = PreferFamily(HangulFamilyPrefer[k], null);
                if (ff != null) return ff;
            }
            return FirstAvailableFamily(HangulFamilyPrefer);
        }

        /// <summary>
        /// The size is clamped to 6–48 pt. The OCR family is tried first, then a fixed list of
        /// installed CJK fonts, then Make. Each call returns a new Font, not one of the shared
        /// properties.
        /// </summary>
        public static Font HangulText(float em)
        {
            EnsureFonts();
            if (em < 6f) em = 6f;
            if (em > 48f) em = 48f;
            if (_ocrFamily != null)
            {
                try
                {
                    Font f = new Font(_ocrFamily, em, FontStyle.Regular, GraphicsUnit.Point);
                    if (IsFontUsable(f)) return f;
                    try { f.Dispose(); } catch { }
                }
                catch { }
            }
            string[] sys = new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "굴림", "Microsoft JhengHei", "Yu Gothic" };
            for (int i = 0; i < sys.Length; i++)
            {
                try
                {
                    Font f = new Font(sys[i], em, FontStyle.Regular, GraphicsUnit.Point);
                    if (IsFontUsable(f)) return f;
                    try { f.Dispose(); } catch { }
                }
                catch { }
            }
            return Make(em, FontStyle.Regular);
        }

        /// <summary>
        /// Returns the same array the loader iterates, not a copy.
        /// </summary>
        public static string[] BundledLookalikeNames() { return LookalikeFiles; }

        private static bool AddFontFileSafe(string path)
        {
            string ext = "";
            try { ext = Path.GetExtension(path) ?? ""; } catch { }
            // Font collection files (.ttc/.otc) go straight to AddFontFile. Other files are copied
            // into unmanaged memory and loaded from there, falling back to AddFontFile if that
            // throws.
            if (ext.Equals(".ttc", StringComparison.OrdinalIgnoreCase) || ext.Equals(".otc", StringComparison.OrdinalIgnoreCase))
            {
                try { _privateFonts.AddFontFile(path); return true; } catch { return false; }
            }
            try
            {
                byte[] data = File.ReadAllBytes(path);
                IntPtr mem = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, mem, data.Length);
                _privateFonts.AddMemoryFont(mem, data.Length);
                // Kept so the buffer stays reachable while the collection may still read it.
                _fontMem.Add(mem);
                return true;
            }
            catch
            {
                try { _privateFonts.AddFontFile(path); return true; } catch { return false; }
            }
        }

        private static void DisposePrivateFonts()
        {
            try { if (_privateFonts != null) { _privateFonts.Dispose(); _privateFonts = null; } } catch { }
        }

        /// <summary>
        /// Tries baseDir\fonts, then one and two directories up, for example from a bin\Release
        /// build folder. It returns null when none exist or a path call throws.
        /// </summary>
        private static string FontsDirectory()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string sub = Path.Combine(baseDir, "fonts");
                if (Directory.Exists(sub)) return sub;
                sub = Path.GetFullPath(Path.Combine(baseDir, "..", "fonts"));
                if (Directory.Exists(sub)) return sub;
                sub = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "fonts"));
                if (Directory.Exists(sub)) return sub;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gives the form Ui when usable, else a system font. It also turns off WinForms auto
        /// scaling, so pixel sizes come only from the DPI-scaled properties here.
        /// </summary>
        public static void ApplyForm(Form form)
        {
            if (form == null) return;
            EnsureUsableFonts();
            try { form.Font = IsFontUsable(Ui) ? Ui : (SystemFonts.MessageBoxFont ?? new Font("Segoe UI", 9f)); }
            catch
            {
                try { form.Font = SystemFonts.DefaultFont; } catch { }
            }
            form.AutoScaleMode = AutoScaleMode.None;
            form.AutoScaleDimensions = new SizeF(96f, 96f);
        }

        /// <summary>
        /// Height is pinned by matching minimum and maximum heights. A maximum width of 0 leaves
        /// width unlimited, so AutoSize grows the button from BtnMinW. At 96 DPI that gives height
        /// 28, minimum width 68 and horizontal padding 8.
        /// </summary>
        public static void ApplyMenuButton(Button b)
        {
            if (b == null) return;
            EnsureFonts(); ApplyScaleFonts();
            b.Font = MenuBar;
            int h = BtnH, padX = MenuPadX, margin = MenuMargin;
            b.Height = h;
            b.MinimumSize = new Size(BtnMinW, h);
            b.MaximumSize = new Size(0, h);
            b.Padding = new Padding(padX, 0, padX, 0);
            b.Margin = new Padding(margin, margin, margin, margin);
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.UseVisualStyleBackColor = true;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.AutoEllipsis = false;
            b.FlatStyle = FlatStyle.Standard;
        }

        public static void ApplyContextMenu(ContextMenuStrip menu)
        {
            if (menu == null) return;
            EnsureFonts();
            menu.Font = Ui;
            int icon = Math.Max(16, Fixed(16));
            menu.ImageScalingSize = new Size(icon, icon);
            menu.AutoSize = true;
            // Removing before adding keeps a single handler however many times the menu is set up.
            menu.Opening -= ContextMenuOpeningDpi;
            menu.Opening += ContextMenuOpeningDpi;
            ApplyContextMenuItems(menu);
        }

        /// <summary>
        /// Runs on every open, so items added after ApplyContextMenu still get the font and
        /// padding.
        /// </summary>
        private static void ContextMenuOpeningDpi(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ContextMenuStrip m = sender as ContextMenuStrip;
            if (m != null) ApplyContextMenuItems(m);
        }

        /// <summary>
        /// Only top-level items are styled. Example at 96 DPI: vPad = max(2, 2 + 1) = 3 and hPad =
        /// max(4, 8 / 2) = 4. At scale 2.5 these become 6 and 10. Separators keep their own
        /// padding.
        /// </summary>
        private static void ApplyContextMenuItems(ContextMenuStrip menu)
        {
            if (menu == null) return;
            try
            {
                EnsureFonts();
                menu.Font = Ui;
                int icon = Math.Max(16, Fixed(16));
                menu.ImageScalingSize = new Size(icon, icon);
                int vPad = Math.Max(2, MenuMargin + 1);
                int hPad = Math.Max(4, MenuPadX / 2);
                foreach (ToolStripItem tsi in menu.Items)
                {
                    if (tsi == null) continue;
                    tsi.Font = Ui;
                    tsi.AutoSize = true;
                    if (!(tsi is ToolStripSeparator))
                        tsi.Padding = new Padding(hPad, vPad, hPad, vPad);
                }
            }
            catch { }
        }

        /// <summary>
        /// Exposes Fixed so other code scales pixel sizes the same way.
        /// </summary>
        public static int ScalePx(int design96) { return Fixed(design96); }

        /// <summary>
        /// Returns a new font each call, with the size clamped to 6–48 pt.
        /// </summary>
        public static Font CreateUi(float em, FontStyle style)
        {
            EnsureFonts();
            return Make(em, style);
        }

        /// <summary>
        /// Assigns Ui down the whole tree. It skips NumericUpDown controls and TextBoxes whose font
        /// family name contains "Consolas", and still recurses into their children.
        /// </summary>
        public static void ApplyTree(Control root)
        {
            if (root == null) return;
            EnsureFonts();
            try
            {
                if (!(root is TextBox) || root.Font == null || root.Font.FontFamily == null ||
                    root.Font.FontFamily.Name.IndexOf("Consolas", StringComparison.OrdinalIgnoreCase) < 0)
                    if (!(root is NumericUpDown)) root.Font = Ui;
            }
            catch { }
            foreach (Control c in root.Controls) ApplyTree(c);
        }
    }
}
