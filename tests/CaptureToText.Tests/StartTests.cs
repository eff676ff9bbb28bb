/*
 * Covers start-up pieces: settings persistence and the options form, theme reload, hotkey parsing
 * and policy, aspect cropping, recording size budgets, launching a share command, and forwarding
 * commands between two instances. Several tests change static AppSettings and call Save or Load,
 * so they share that state with the rest of the suite. Private members of the options form are
 * reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CaptureToText.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Save followed by Load must restore values changed in between, including a quoted path
        /// containing a pipe and backslashes, and SaveFolder, which is never touched, must come
        /// back unchanged.
        /// </summary>
        [Fact]
        public void SettingsRoundTripKeepsSnsPathsWithPipesAndBackslashes()
        {
            string savedFolder = AppSettings.SaveFolder;
            SnsTarget custom = AppSettings.FindSns("custom1");
            custom.Path = @"""C:\Tools\a|b.exe"" ""{file}""";
            custom.Enabled = true;
            AppSettings.JpgQuality = 77;
            AppSettings.HotkeyGif = "Ctrl+Alt+G";
            AppSettings.Save();

            custom.Path = "";
            AppSettings.JpgQuality = 90;
            AppSettings.HotkeyGif = "";
            AppSettings.Load();

            Assert.Equal(@"""C:\Tools\a|b.exe"" ""{file}""", AppSettings.FindSns("custom1").Path);
            Assert.True(AppSettings.FindSns("custom1").Enabled);
            Assert.Equal(77, AppSettings.JpgQuality);
            Assert.Equal("Ctrl+Alt+G", AppSettings.HotkeyGif);
            Assert.Equal(savedFolder, AppSettings.SaveFolder);
        }

        [Fact]
        public void OptionsKeepsTheJpgQualityBoxTheUserChanged()
        {
            // Both boxes start from the same JpgQuality of 90, and whichever one is changed to 55
            // must win when ApplySettings runs.
            foreach (string box in new[] { "_jpgQ", "_uploadJpgQ" })
            {
                AppSettings.JpgQuality = 90;
                using (OptionsForm f = new OptionsForm())
                {
                    ((NumericUpDown)typeof(OptionsForm).GetField(box, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Value = 55;
                    Assert.True((bool)typeof(OptionsForm).GetMethod("ApplySettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null));
                    Assert.Equal(55, AppSettings.JpgQuality);
                }
            }
        }

        [Fact]
        public void ReloadingTheThemeLeavesTheFontsOfLiveControlsUsable()
        {
            // The label keeps the old Ui font, and after the reload both that font and the new Ui
            // font must still report as usable.
            using (Label label = new Label { Font = UiTheme.Ui })
            {
                UiTheme.ReloadFromSettings();
                Assert.True(UiTheme.IsFontUsable(label.Font));
                Assert.True(UiTheme.IsFontUsable(UiTheme.Ui));
            }
        }

        /// <summary>
        /// Canonical text puts Ctrl before Shift and fixes the case of names, and an empty string
        /// parses as a valid empty binding; a dangling plus, an unknown modifier or key, or
        /// modifiers alone fail.
        /// </summary>
        [Theory]
        [InlineData("", true, "")]
        [InlineData("Ctrl+Shift+E", true, "Ctrl+Shift+E")]
        [InlineData("shift+printscreen", true, "Shift+PrintScreen")]
        [InlineData("Shift+Ctrl+1", true, "Ctrl+Shift+1")]
        [InlineData("Ctrl+", false, null)]
        [InlineData("Hyper+E", false, null)]
        [InlineData("Ctrl+Banana", false, null)]
        [InlineData("Ctrl+Shift", false, null)]
        public void HotkeyTextParsesToCanonicalForm(string text, bool ok, string canonical)
        {
            HotkeyBinding b;
            Assert.Equal(ok, HotkeyBinding.TryParse(text, out b));
            if (ok) Assert.Equal(canonical, b.ToString());
        }

        [Fact]
        public void HotkeyFromKeyPressRefusesBareModifiersAndReservedChords()
        {
            HotkeyBinding b;
            string reason;
            Assert.True(HotkeyBinding.TryFromKeyEventSafe(new KeyEventArgs(Keys.K | Keys.Control | Keys.Shift), out b, out reason));
            Assert.Equal("Ctrl+Shift+K", b.ToString());
            // Pressing Ctrl alone arrives as ControlKey with the Control flag and is refused as
            // invalid, while Alt+Shift chords get their own reason.
            Assert.False(HotkeyBinding.TryFromKeyEventSafe(new KeyEventArgs(Keys.ControlKey | Keys.Control), out b, out reason));
            Assert.Equal(I18n.T("hotkey_invalid"), reason);
            Assert.False(HotkeyBinding.TryFromKeyEventSafe(new KeyEventArgs(Keys.X | Keys.Alt | Keys.Shift), out b, out reason));
            Assert.Equal(I18n.T("hotkey_reject_altshift"), reason);
            // Alt+F4 is refused, yet Ctrl+Alt+F4 passes the policy, so adding Ctrl lifts that
            // refusal.
            Assert.False(HotkeyBinding.TryFromKeyEventSafe(new KeyEventArgs(Keys.F4 | Keys.Alt), out b, out reason));
            Assert.NotNull(HotkeyPolicy.RejectReason(Parse("Alt+Tab")));
            Assert.NotNull(HotkeyPolicy.RejectReason(Parse("Alt+PrintScreen")));
            Assert.NotNull(HotkeyPolicy.RejectReason(Parse("Win+E")));
            Assert.Null(HotkeyPolicy.RejectReason(Parse("Ctrl+Alt+F4")));
        }

        /// <summary>
        /// Parses text that must be valid and fails the test otherwise.
        /// </summary>
        private static HotkeyBinding Parse(string s)
        {
            HotkeyBinding b;
            Assert.True(HotkeyBinding.TryParse(s, out b));
            return b;
        }

        [Fact]
        public void PolicyRestoresRefusedOrGarbledHotkeysOnly()
        {
            // Alt+Shift+X is refused and Ctrl+Nonsense does not parse, so both are replaced by the
            // recommended keys, while the empty binding and the valid one are kept. The first call
            // reports a change, and the second finds nothing left to fix.
            AppSettings.HotkeyRegion = "Alt+Shift+X";
            AppSettings.HotkeyOcr = "Ctrl+Nonsense";
            AppSettings.HotkeyShare = "";
            AppSettings.HotkeyGif = "Ctrl+Alt+G";
            Assert.True(HotkeyPolicy.ApplyRecommendedDefaultsWhereNeeded());
            Assert.Equal("PrintScreen", AppSettings.HotkeyRegion);
            Assert.Equal("Ctrl+Shift+E", AppSettings.HotkeyOcr);
            Assert.Equal("", AppSettings.HotkeyShare);
            Assert.Equal("Ctrl+Alt+G", AppSettings.HotkeyGif);
            Assert.False(HotkeyPolicy.ApplyRecommendedDefaultsWhereNeeded());
        }

        /// <summary>
        /// Expected sizes keep the whole source height or width, whichever limits the shape:
        /// 400×300 under preset 1 keeps height 300 with width 168, 400×400 under preset 3 keeps
        /// width 400 with height 225, and preset 0 returns the full size. The red top-left pixel
        /// shows the crop comes from the red source.
        /// </summary>
        [Theory]
        [InlineData(1, 400, 300, 168, 300)]
        [InlineData(2, 400, 300, 300, 300)]
        [InlineData(3, 400, 400, 400, 225)]
        [InlineData(0, 400, 300, 400, 300)]
        public void CropToAspectCentresTheLargestCrop(int preset, int w, int h, int cw, int ch)
        {
            using (Bitmap src = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(src)) g.Clear(Color.Red);
                src.SetPixel(w / 2, h / 2, Color.Blue);
                using (Bitmap dst = QuickShareService.CropToAspect(src, (QuickShareService.AspectPreset)preset))
                {
                    Assert.Equal(new Size(cw, ch), dst.Size);
                    Assert.Equal(Color.Red.ToArgb(), dst.GetPixel(0, 0).ToArgb());
                }
            }
        }

        [Fact]
        public void RecordBudgetFigures()
        {
            // Minutes clamp to the range 0..180.
            Assert.Equal(0, RecordBudget.ClampMinutes(-5));
            Assert.Equal(180, RecordBudget.ClampMinutes(500));
            // 1920 × 1080 × 0.07 = 145,152 bytes a frame, and times 60 that gives 8,709,120 bytes
            // a second; a 4×4 frame uses the 0x8000 floor, and a rate of 0 is expected to count as
            // 60.
            Assert.Equal((long)(1920 * 1080 * 0.07) * 60, RecordBudget.BytesPerSecond(1920, 1080, 60));
            Assert.Equal(0x8000L * 60, RecordBudget.BytesPerSecond(4, 4, 0));
            // Zero minutes estimate nothing, and 180 minutes at 3840×2160 are capped at
            // AviSafeBytes, which prints as 1.8 GB.
            Assert.Equal(0L, RecordBudget.EstimateBytes(1920, 1080, 60, 0));
            Assert.Equal(RecordBudget.AviSafeBytes, RecordBudget.EstimateBytes(3840, 2160, 60, 180));
            // At 8,709,120 bytes a second, three minutes are about 1.57 GB and four about 2.09 GB,
            // so the cap is passed during the fourth minute.
            Assert.Equal(4, RecordBudget.MinutesUntilAviCap(1920, 1080, 60));
            Assert.Equal("1.8 GB", RecordBudget.FormatSize(RecordBudget.AviSafeBytes));
        }

        [Fact]
        public void LaunchSnsFillsTemplateAndSplitsProgramFromArguments()
        {
            // The script sits in a folder and under a file name that contain a space, and it
            // appends each argument it receives as one line, so the record shows exactly how the
            // command was split.
            string dir = Path.Combine(Path.GetTempPath(), "ctt-sns-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "share app.sh");
            string record = Path.Combine(dir, "args.txt");
            File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\" >> '" + record + "'; done\n");
            // chmod makes the script executable, and Run waits for chmod to exit.
            TestSupport.Run("chmod", "+x \"" + script + "\"");

            // The quoted program path stays in one piece, the quoted {file} keeps its space inside
            // one argument, and {URL} is replaced by the URL with every reserved character
            // percent-encoded, so it stays one argument without quotes.
            ShareService.LaunchSns("\"" + script + "\" --send \"{file}\" {URL}", "https://h.example/a b?x=1", "/tmp/shot 1.png");

            // The launched script runs on its own, so the test polls up to 5 s for the record and
            // then gives the script 200 ms more to append its last lines.
            for (int i = 0; i < 50 && !File.Exists(record); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Equal(new[] { "--send", "/tmp/shot 1.png", "https%3A%2F%2Fh.example%2Fa%20b%3Fx%3D1" }, File.ReadAllLines(record));
            // A blank template is refused.
            Assert.Throws<InvalidOperationException>(() => ShareService.LaunchSns("  ", "u", "f"));
        }

        [Fact]
        public void SecondLaunchForwardsItsCommandToThePrimary()
        {
            var got = new List<string>();
            // The first coordinator becomes primary and collects forwarded commands under a lock,
            // because the test thread reads the list while commands may still arrive.
            using (SingleInstanceCoordinator primary = new SingleInstanceCoordinator())
            {
                Assert.True(primary.IsPrimary);
                primary.Start(c => { lock (got) got.Add(c); });
                bool secondIsPrimary = true, forwarded = false;
                // The second coordinator is made on its own thread and must find itself secondary
                // and forward "region"; Join ensures its flags are set before they are checked.
                Thread t = new Thread(() =>
                {
                    using (SingleInstanceCoordinator second = new SingleInstanceCoordinator())
                    {
                        secondIsPrimary = second.IsPrimary;
                        if (!secondIsPrimary) forwarded = second.Forward("region");
                    }
                });
                t.Start();
                t.Join();
                Assert.False(secondIsPrimary);
                Assert.True(forwarded);
                // Delivery to the primary is asynchronous, so the list is polled for up to 5 s
                // before exactly one "region" is expected.
                for (int i = 0; i < 50; i++) { lock (got) if (got.Count > 0) break; Thread.Sleep(100); }
                Assert.Equal(new[] { "region" }, got);
            }
        }
    }
}
