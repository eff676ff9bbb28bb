/*
 * Runs the resident window: action buttons and a result log, a tray icon with its menu, and the
 * global hotkeys, which all lead into RunCommand by action name. Hotkeys are registered on the
 * window handle with ids 1 to n that index into _hotkeyActions, and WndProc maps each WM_HOTKEY
 * back to its action. The window can stay hidden from the start, because SetVisibleCore refuses to
 * show it until ShowMain sets _allowShow, and a user close only hides it to the tray; ExitApp
 * really closes it. Captures go through RunOverlay, which then applies the after-capture settings
 * to the saved file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>The resident main window: action buttons, a log of results, the tray icon and the global hotkeys.</summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Message Windows sends to the registering window when one of its hotkeys is pressed.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;

        private readonly FlowLayoutPanel _buttons;
        private readonly TextBox _log;
        private readonly NotifyIcon _tray;
        /// <summary>
        /// Action name given to the constructor and run once after construction.
        /// </summary>
        private readonly string _startCommand;
        /// <summary>
        /// Action names in registration order; hotkey id n refers to entry n - 1.
        /// </summary>
        private readonly List<string> _hotkeyActions = new List<string>();
        /// <summary>
        /// While false, SetVisibleCore keeps the window hidden.
        /// </summary>
        private bool _allowShow;
        /// <summary>
        /// Set by ExitApp so OnFormClosing lets the close through instead of hiding to the tray.
        /// </summary>
        private bool _exiting;

        public MainForm(string startCommand)
        {
            _startCommand = startCommand;
            _allowShow = !AppSettings.StartInTray;
            Text = I18n.T("app_title");
            UiTheme.ApplyForm(this);
            try { AppIcon.ApplyTo(this); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            Size = ResponsiveLayout.PreferredMainSize(this);
            MinimumSize = ResponsiveLayout.PreferredMinMainSize(this);

            _buttons = new FlowLayoutPanel { Padding = new Padding(UiTheme.ScalePx(8)), WrapContents = true, AutoScroll = true };
            AddButton("main_region", delegate { RunCommand("region"); });
            AddButton("main_textract", delegate { RunCommand("textract"); });
            AddButton("main_options", ActionOptions);
            AddButton("main_save_folder", delegate { CaptureSaveService.ShowSaveFolderDialog(this); });
            AddButton("main_history", delegate { ShareService.OpenShell(HistoryService.Folder); });
            AddButton("main_edit_text", delegate { TextEditorService.OpenLast(); });
            AddButton("tray_f6_share_916", delegate { RunCommand("share"); });
            AddButton("main_file_ocr", ActionFileOcr);
            AddButton("tray_gif_region", delegate { RunCommand("gif"); });
            AddButton("tray_f7_product_page", delegate { RunCommand("product"); });
            AddButton("tray_product_split_file", delegate
            {
                string path = PickImageFile();
                // Newlines in the returned text are flattened so it fits on one log line.
                if (path != null) AppendLog(ProductHandoffService.RunSplitFromFile(this, path, 10).Replace("\n", "  "));
            });
            AddButton("tray_record_full", ScreenRecordService.StartFull);
            AddButton("tray_record_stop", ScreenRecordService.Stop);

            // Sets the Stop button's enabled state from the current recording state.
            UpdateRecordButtons();
            _log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Text = I18n.T("main_log_empty")
            };
            // The log is added before the button panel so the panel, docked first, claims its edge
            // and the log fills what remains.
            Controls.Add(_log);
            Controls.Add(_buttons);
            ApplySplit();
            Resize += delegate { ApplySplit(); };

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(I18n.T("tray_make_screenshot"), null, delegate { RunCommand("region"); });
            menu.Items.Add(I18n.T("tray_open_main"), null, delegate { RunCommand("activate"); });
            menu.Items.Add(I18n.T("tray_options"), null, delegate { ActionOptions(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(I18n.T("tray_exit"), null, delegate { ExitApp(); });
            UiTheme.ApplyContextMenu(menu);
            _tray = new NotifyIcon { Text = I18n.T("app_title"), ContextMenuStrip = menu, Visible = true };
            try { _tray.Icon = AppIcon.Load() ?? SystemIcons.Application; } catch { _tray.Icon = SystemIcons.Application; }
            _tray.DoubleClick += delegate { RunCommand("region"); };

            // The handle is created now, without showing the window, so hotkeys can be registered
            // and BeginInvoke used while the form stays hidden.
            CreateHandle();
            RegisterHotkeys();
            // Shown only once, because the flag is saved straight away.
            if (AppSettings.ShowBalloon && !AppSettings.FirstRunTrayTipShown)
            {
                try { _tray.ShowBalloonTip(4000, I18n.T("app_title"), I18n.T("tray_first_run_tip"), ToolTipIcon.Info); } catch { }
                AppSettings.FirstRunTrayTipShown = true;
                AppSettings.Save();
            }
            if (!string.IsNullOrWhiteSpace(_startCommand))
                BeginInvoke(new Action(() => RunCommand(_startCommand)));
        }

        private void AddButton(string key, Action click)
        {
            Button b = new Button { Text = I18n.T(key), Tag = key };
            UiTheme.ApplyMenuButton(b);
            b.Click += delegate
            {
                try { click(); }
                catch (Exception ex) { AppendLog(I18n.T(key) + ": " + ex.Message); }
            };
            _buttons.Controls.Add(b);
        }

        private void ApplySplit()
        {
            if (ResponsiveLayout.PreferHorizontalSplit(ClientSize))
            {
                _buttons.Dock = DockStyle.Top;
                _buttons.FlowDirection = FlowDirection.LeftToRight;
                // Example: a client height of 600 gives a 200-pixel strip unless two button
                // heights are taller.
                _buttons.Height = Math.Max(UiTheme.BtnH * 2, ClientSize.Height / 3);
            }
            else
            {
                _buttons.Dock = DockStyle.Left;
                _buttons.FlowDirection = FlowDirection.TopDown;
                // Example: a client width of 900 gives a 300-pixel column, but never less than 220
                // scaled pixels.
                _buttons.Width = Math.Max(UiTheme.ScalePx(220), ClientSize.Width / 3);
            }
        }

        /// <summary>Stop is enabled while a recording runs.</summary>
        public void UpdateRecordButtons()
        {
            // Buttons are found by the resource key that AddButton stores in Tag.
            foreach (Control c in _buttons.Controls)
                if ((c.Tag as string) == "tray_record_stop") c.Enabled = ScreenRecordService.IsRecording;
        }

        /// <summary>Adds a result line to the log box and the log file.</summary>
        public void AppendLog(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            Program.Log("main: " + line);
            // The placeholder text is cleared when the first real line arrives.
            if (_log.Text == I18n.T("main_log_empty")) _log.Clear();
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
        }

        /// <summary>Runs a hotkey, tray or forwarded command by its action name.</summary>
        public void RunCommand(string command)
        {
            // Accepts forms such as "--Region" or "/gif"; null becomes empty and falls through to
            // the default case.
            string c = (command ?? "").Trim().TrimStart('-', '/').ToLowerInvariant();
            try
            {
                switch (c)
                {
                    case "region":
                        RunOverlay(OverlayMode.Markup);
                        break;
                    case "textract":
                        RunOverlay(OverlayMode.TextExtract);
                        break;
                    case "share":
                        // The path is compared before and after so that only a new share gets
                        // logged.
                        string before = QuickShareService.LastSharedPath;
                        QuickShareService.QuickShareLatest(this, QuickShareService.AspectPreset.Story916);
                        if (QuickShareService.LastSharedPath != before) AppendLog(QuickShareService.LastSharedPath);
                        break;
                    case "gif":
                        string gif = GifExportService.CaptureRegionGif(this);
                        if (gif != null)
                        {
                            AppendLog(I18n.T("gif_done_title") + ": " + gif);
                            SaveToastForm.ShowGifDone(gif);
                        }
                        break;
                    case "product":
                        AppendLog(ProductHandoffService.RunHandoff(this, null, null).Replace("\n", "  "));
                        break;
                    // Any other name, such as "activate" from the tray menu, brings up the main
                    // window.
                    default:
                        ShowMain();
                        break;
                }
            }
            catch (Exception ex) { AppendLog(c + ": " + ex.Message); }
        }

        /// <summary>The capture overlay, then the after-capture options on what it saved.</summary>
        private void RunOverlay(OverlayMode mode)
        {
            string saved;
            using (LightshotOverlayForm overlay = new LightshotOverlayForm(mode))
            {
                overlay.ShowDialog();
                // LastStatus and SavedPath are read before the overlay is disposed.
                AppendLog(overlay.LastStatus);
                saved = overlay.SavedPath;
            }
            // Nothing more happens when the overlay saved no file or the file is gone.
            if (string.IsNullOrEmpty(saved) || !File.Exists(saved)) return;
            // The file image is copied into one in-memory Bitmap for every later step; both are
            // disposed when the block ends, after the editor has closed.
            using (Image img = Image.FromFile(saved))
            using (Bitmap bmp = new Bitmap(img))
            {
                if (AppSettings.AutoCopyImage)
                {
                    // The clipboard gets its own copy, because bmp is disposed at the end of the
                    // block.
                    try { Clipboard.SetImage(new Bitmap(bmp)); } catch (Exception ex) { Program.Log("auto copy: " + ex.Message); }
                }
                if (AppSettings.AutoOcr)
                {
                    string text = OcrService.RecognizeBitmap(bmp);
                    TextEditorService.ApplyOcrResult(text);
                    AppendLog("OCR " + text.Length + ": " + TextEditorService.LastTextPath);
                }
                if (AppSettings.OpenEditorAfterCapture)
                {
                    using (EditorForm editor = new EditorForm(bmp) { TopMost = AppSettings.TopMostEditor })
                        editor.ShowDialog();
                }
            }
            // The toast comes after the editor closes and only when balloons are turned on.
            if (AppSettings.ShowBalloon) SaveToastForm.ShowPath(this, saved);
        }

        private void ShowMain()
        {
            _allowShow = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ActionOptions()
        {
            using (OptionsForm dlg = new OptionsForm())
            {
                // Hotkeys are registered again when the dialog was confirmed or its changes were
                // applied.
                if (dlg.ShowDialog(Visible ? this : null) == DialogResult.OK || dlg.Applied)
                    RegisterHotkeys();
            }
        }

        /// <summary>Asks for an image file; null when cancelled.</summary>
        private string PickImageFile()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|*.*|*.*" })
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }

        private void ActionFileOcr()
        {
            string path = PickImageFile();
            if (path == null) return;
            // Same copy pattern as RunOverlay; both images are disposed once ShowForBitmap
            // returns.
            using (Image img = Image.FromFile(path))
            using (Bitmap bmp = new Bitmap(img))
                OcrEditForm.ShowForBitmap(this, bmp);
            AppendLog(I18n.T("main_file_ocr") + ": " + path);
        }

        /// <summary>Hotkey settings whose action this window performs, by action name.</summary>
        private static IEnumerable<KeyValuePair<string, string>> HotkeySettings()
        {
            // These five settings are the ones registered here, each as its action name and stored
            // shortcut text.
            yield return new KeyValuePair<string, string>("region", AppSettings.HotkeyRegion);
            yield return new KeyValuePair<string, string>("textract", AppSettings.HotkeyOcr);
            yield return new KeyValuePair<string, string>("share", AppSettings.HotkeyShare);
            yield return new KeyValuePair<string, string>("gif", AppSettings.HotkeyGif);
            yield return new KeyValuePair<string, string>("product", AppSettings.HotkeyProduct);
        }

        private void RegisterHotkeys()
        {
            // The old registrations used ids 1 to the old count, so they are removed before the
            // list is rebuilt.
            for (int i = 0; i < _hotkeyActions.Count; i++) Native.UnregisterHotKey(Handle, i + 1);
            _hotkeyActions.Clear();
            foreach (KeyValuePair<string, string> kv in HotkeySettings())
            {
                HotkeyBinding b;
                // Settings that are empty or fail to parse get no id, which keeps the ids dense.
                if (!HotkeyBinding.TryParse(kv.Value, out b) || b.IsEmpty) continue;
                _hotkeyActions.Add(kv.Key);
                // The id is the new list count, so the third registered action gets id 3 and index
                // 2. A failed registration is only logged and the action stays in the list, so
                // later ids still line up.
                if (!Native.RegisterHotKey(Handle, _hotkeyActions.Count, b.NativeModifiers, (uint)b.Key))
                    Program.Log("hotkey not registered: " + kv.Key + " = " + b);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                int id = m.WParam.ToInt32();
                // Every hotkey message is consumed here, including one with an id outside the
                // list; none reaches base.WndProc.
                if (id >= 1 && id <= _hotkeyActions.Count) RunCommand(_hotkeyActions[id - 1]);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void SetVisibleCore(bool value)
        {
            // Any request to show, the first one included, is dropped while _allowShow is false.
            base.SetVisibleCore(_allowShow && value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // A close by the user only hides the window to the tray and says so; other close
                // reasons, or a close started by ExitApp, go ahead.
                e.Cancel = true;
                Hide();
                try { _tray.ShowBalloonTip(2500, I18n.T("app_title"), I18n.T("tray_still_running"), ToolTipIcon.Info); } catch { }
                return;
            }
            base.OnFormClosing(e);
        }

        private void ExitApp()
        {
            _exiting = true;
            // Hotkeys are released while the handle still exists.
            for (int i = 0; i < _hotkeyActions.Count; i++) Native.UnregisterHotKey(Handle, i + 1);
            _tray.Visible = false;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The tray icon is not in Controls, so it is disposed here explicitly.
            if (disposing) _tray.Dispose();
            base.Dispose(disposing);
        }
    }
}
