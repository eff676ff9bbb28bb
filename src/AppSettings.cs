/*
 * Keeps every user setting in public static fields and persists them as key=value lines in
 * settings.ini. Load parses the file, normalises the values, runs the hotkey policy, reorders the
 * share targets and saves again only if the hotkey policy changed something. Save writes every
 * field back, then re-applies the UI language and the Windows Run-key entry. The remaining helpers
 * turn SaveFolder into a real directory, creating it and its originals and ocr subfolders on
 * demand, and send a folder that equals the Downloads folder itself to a CaptureToText subfolder.
 * Callers must run Load before reading fields, or they see the initializer defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace CaptureToText
{
    /// <summary>Settings.ini in %LocalAppData%\CaptureToText. Save folder default: Program.AppDataDir + "captures".</summary>
    internal static class AppSettings
    {
        /// <summary>
        /// Built again on every access from Program.AppDataDir, so it follows that value rather
        /// than caching a path.
        /// </summary>
        private static string PathCfg
        {
            get { return Path.Combine(Program.AppDataDir, "settings.ini"); }
        }

        /// <summary>
        /// On a first run with no settings.ini, Load replaces this default with the language I18n
        /// derives from the system culture.
        /// </summary>
        public static string Language = "en"; // ko | en
        public static bool RunAtStartup = false;
        public static bool AutoOcr = false;
        public static bool AutoCopyText = true;
        public static bool OpenNotepadAfterOcr = false;
        public static bool AutoCopyImage = true;
        public static bool OpenEditorAfterCapture = false;
        public static bool UsePrtSc = false;
        public static bool UseCtrlPrtScFull = false;
        public static string HotkeyRegion = "PrintScreen";
        public static string HotkeyFull = "Shift+PrintScreen";
        public static string HotkeyWindow = "Ctrl+Shift+PrintScreen";
        public static string HotkeyOcr = "Ctrl+Shift+E";
        public static string HotkeyUrl = "Ctrl+Shift+U";
        public static string HotkeyGif = "Ctrl+Shift+G";             // action recorder
        public static string GifPresetId = "std_3s";                 // last user choice
        public static bool LiveOverlay = true;
        public static string HotkeyShare = "Ctrl+Shift+H";
        public static string HotkeyProduct = "Ctrl+Shift+B";
        /// <summary>
        /// Evaluated once, when the class is first touched. Load and the folder helpers may later
        /// replace it with an expanded or fallback path.
        /// </summary>
        public static string SaveFolder = GetDefaultUserCaptureFolder();
        public static string ImageFormat = "png"; // png | jpg
        public static int JpgQuality = 90;
        public static bool TopMostEditor = false;
        public static bool ShowBalloon = true;
        public static bool EnableUpload = false;
        public static bool UploadConsentAccepted = false;
        public static string UploadName = "기본 업로드";
        /// <summary>
        /// Load puts this default back when the file leaves the value blank.
        /// </summary>
        public static string UploadEndpoint = "https://catbox.moe/user/api.php";
        public static bool UploadAsJpeg = true;
        // Network proxy: system | none | manual.
        public static string ProxyMode = "system";
        public static string ProxyHost = "";
        /// <summary>
        /// Load resets any value outside 1..65535 to 8080, including the 0 left by an unparsable
        /// entry.
        /// </summary>
        public static int ProxyPort = 8080;
        public static bool EnableGoogle = true;
        public static bool ShowUrlBar = true;
        public static bool SaveHistory = true;
        public static bool StartInTray = true;
        public static bool FirstRunTrayTipShown = false;
        /// <summary>Hard cap for the action recorder, clamped through <see cref="RecordBudget"/>.</summary>
        public static int RecordMaxMinutes = 15;
        public static string StudioProductUrl = "https://products.example/studio/";
        public const string VersionDisplayShort = "1.20.32";
        /// <summary>
        /// The list object is never replaced, only cleared and refilled by EnsureSnsOrder and
        /// extended by Load, so code holding a reference sees those changes.
        /// </summary>
        public static readonly List<SnsTarget> SnsTargets = DefaultSns();

        /// <summary>
        /// Builds new SnsTarget objects on every call, so callers can change the result without
        /// affecting SnsTargets. Web entries carry a {url} placeholder, and the entries with an
        /// empty third argument get false as the fourth argument.
        /// </summary>
        public static List<SnsTarget> DefaultSns()
        {
            return new List<SnsTarget>
            {
                new SnsTarget("kakao", "KakaoTalk", DefaultKakaoPath(), true),
                new SnsTarget("twitter", "X / Twitter", "https://twitter.com/intent/tweet?url={url}", true),
                new SnsTarget("facebook", "Facebook", "https://www.facebook.com/sharer/sharer.php?u={url}", true),
                new SnsTarget("telegram", "Telegram", "https://t.me/share/url?url={url}", true),
                new SnsTarget("band", "Band", "", false),
                new SnsTarget("custom1", "Custom 1", "", false),
                new SnsTarget("custom2", "Custom 2", "", false)
            };
        }

        /// <summary>Kakao default path when file exists, else empty.</summary>
        public static string DefaultKakaoPath()
        {
            // Checked in order, and the first file that exists wins. For example, if only the
            // LocalAppData copy exists, the result is that quoted exe path followed by a space and
            // "{file}".
            string[] candidates = new[]
            {
                @"C:\Program Files (x86)\Kakao\KakaoTalk\KakaoTalk.exe",
                @"C:\Program Files\Kakao\KakaoTalk\KakaoTalk.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Kakao\KakaoTalk\KakaoTalk.exe")
            };
            // Returns a full command line rather than a bare path: the quoted exe plus a quoted
            // {file} placeholder.
            foreach (string c in candidates)
            {
                if (File.Exists(c)) return "\"" + c + "\" \"{file}\"";
            }
            return "";
        }

        /// <summary>List order = Kakao, X, Facebook, Telegram, Band, Custom 1, Custom 2. Unknown entries are added at the end.</summary>
        public static void EnsureSnsOrder()
        {
            // The canonical id order that the rebuilt list follows.
            string[] canon = new[] { "kakao", "twitter", "facebook", "telegram", "band", "custom1", "custom2" };
            // Ids are matched case-insensitively. If two entries share an id, the later one
            // overwrites the earlier one here, so only one survives the rebuild.
            var byId = new Dictionary<string, SnsTarget>(StringComparer.OrdinalIgnoreCase);
            foreach (SnsTarget s in SnsTargets) byId[s.Id] = s;

            // The list is emptied in place and refilled, keeping the same list instance.
            SnsTargets.Clear();
            foreach (string id in canon)
            {
                SnsTarget v;
                if (byId.TryGetValue(id, out v)) SnsTargets.Add(v);
                else
                {
                    // A canonical id missing from the current list gets a fresh default entry, so
                    // after this method all seven canonical ids are present.
                    foreach (SnsTarget d in DefaultSns())
                    {
                        if (string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)) { SnsTargets.Add(d); break; }
                    }
                }
                // Removing each canonical id leaves only non-canonical entries in byId for the
                // append that follows.
                byId.Remove(id);
            }
            foreach (KeyValuePair<string, SnsTarget> kv in byId) SnsTargets.Add(kv.Value);

            // Kakao: empty path → default; plain name → numbered name.
            SnsTarget kakao = FindSns("kakao");
            if (kakao != null)
            {
                // The kakao entry's path is filled from the installed-exe probe when blank, and
                // stays blank if no candidate file exists.
                if (string.IsNullOrWhiteSpace(kakao.Path)) kakao.Path = DefaultKakaoPath();
                if (string.IsNullOrWhiteSpace(kakao.Name) || kakao.Name == "KakaoTalk" || kakao.Name == "1. KakaoTalk")
                    kakao.Name = "1. KakaoTalk";
                // Whenever the kakao path is non-empty this sets Enabled to true, and because Save
                // calls this method, a disabled kakao entry with a path becomes enabled again on
                // every save.
                if (!string.IsNullOrWhiteSpace(kakao.Path)) kakao.Enabled = true;
            }
            // Custom 1/2 older names ("Custom 1", "6. Custom 1") → "6."/"7." KO translation or canon English.
            SnsTarget c1 = FindSns("custom1");
            // The new name depends on I18n.Lang at call time. Load calls I18n.SetLanguage before
            // this method so the Korean or English label matches the loaded setting.
            if (c1 != null && (c1.Name == "Custom 1" || c1.Name == "6. Custom 1"))
                c1.Name = string.Equals(I18n.Lang, "ko", StringComparison.OrdinalIgnoreCase) ? "6. 사용자 1" : "6. Custom 1";
            SnsTarget c2 = FindSns("custom2");
            if (c2 != null && (c2.Name == "Custom 2" || c2.Name == "7. Custom 2"))
                c2.Name = string.Equals(I18n.Lang, "ko", StringComparison.OrdinalIgnoreCase) ? "7. 사용자 2" : "7. Custom 2";
        }

        /// <summary>
        /// A missing file gets the default folder and a culture-derived language, then returns
        /// early. That path skips the value clamping, hotkey policy and SnsTargets reordering done
        /// at the end.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(PathCfg))
                {
                    SaveFolder = GetDefaultUserCaptureFolder();
                    I18n.SetFromCulture(); Language = I18n.Lang;
                    return;
                }
                foreach (string line in File.ReadAllLines(PathCfg, Encoding.UTF8))
                {
                    // Blank lines, lines starting with # and lines without = are skipped. Keys not
                    // named in the switch and not starting with "Sns." are ignored.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || !line.Contains("=")) continue;
                    // Splits at the first '=', so a value may itself contain '='. For example, a
                    // URL with a query string stays whole.
                    int ix = line.IndexOf('=');
                    string k = line.Substring(0, ix).Trim();
                    string v = line.Substring(ix + 1).Trim();
                    switch (k)
                    {
                        case "Language": Language = v; break;
                        // Only the exact text "1" counts as true. "true" or "yes" become false,
                        // which matches the 1/0 format Save writes.
                        case "RunAtStartup": RunAtStartup = v == "1"; break;
                        case "AutoOcr": AutoOcr = v == "1"; break;
                        case "AutoCopyText": AutoCopyText = v == "1"; break;
                        case "OpenNotepadAfterOcr": OpenNotepadAfterOcr = v == "1"; break;
                        case "AutoCopyImage": AutoCopyImage = v == "1"; break;
                        case "OpenEditorAfterCapture": OpenEditorAfterCapture = v == "1"; break;
                        case "UsePrtSc": UsePrtSc = v == "1"; break;
                        case "UseCtrlPrtScFull": UseCtrlPrtScFull = v == "1"; break;
                        case "HotkeyRegion": HotkeyRegion = v; break;
                        case "HotkeyFull": HotkeyFull = v; break;
                        case "HotkeyWindow": HotkeyWindow = v; break;
                        case "HotkeyOcr": HotkeyOcr = v; break;
                        case "HotkeyUrl": HotkeyUrl = v; break;
                        case "HotkeyGif": HotkeyGif = v; break;
                        case "GifPresetId": GifPresetId = v; break;
                        case "LiveOverlay": LiveOverlay = v == "1"; break;
                        case "HotkeyShare": HotkeyShare = v; break;
                        case "HotkeyProduct": HotkeyProduct = v; break;
                        case "SaveFolder": SaveFolder = v; break;
                        case "ImageFormat": ImageFormat = v; break;
                        // An unparsable number keeps the previous value. The 40..100 clamp is
                        // applied after the loop.
                        case "JpgQuality": if (int.TryParse(v, out int jq)) JpgQuality = jq; break;
                        case "TopMostEditor": TopMostEditor = v == "1"; break;
                        case "ShowBalloon": ShowBalloon = v == "1"; break;
                        case "EnableUpload": EnableUpload = v == "1"; break;
                        case "UploadConsentAccepted": UploadConsentAccepted = v == "1"; break;
                        case "UploadName": UploadName = v; break;
                        case "UploadEndpoint": UploadEndpoint = v; break;
                        case "UploadAsJpeg": UploadAsJpeg = v == "1"; break;
                        case "ProxyMode": ProxyMode = v; break;
                        case "ProxyHost": ProxyHost = v; break;
                        // The out argument is written even when parsing fails, leaving 0, which
                        // the range check after the loop turns into 8080.
                        case "ProxyPort": int.TryParse(v, out ProxyPort); break;
                        case "EnableGoogle": EnableGoogle = v == "1"; break;
                        case "ShowUrlBar": ShowUrlBar = v == "1"; break;
                        case "SaveHistory": SaveHistory = v == "1"; break;
                        case "StartInTray": StartInTray = v == "1"; break;
                        case "FirstRunTrayTipShown": FirstRunTrayTipShown = v == "1"; break;
                        case "RecordMaxMinutes":
                            int rm;
                            // Clamped here, and again after the loop, so the field is within
                            // RecordBudget's range however it was reached.
                            if (int.TryParse(v, out rm)) RecordMaxMinutes = RecordBudget.ClampMinutes(rm);
                            break;
                        case "StudioProductUrl": StudioProductUrl = v; break;
                        default:
                            if (k.StartsWith("Sns.", StringComparison.OrdinalIgnoreCase))
                            {
                                // Strips the four-character "Sns." prefix. For example,
                                // "Sns.custom1" gives the id "custom1".
                                string id = k.Substring(4);
                                SnsTarget existing = FindSns(id);
                                SnsTarget parsed = SnsTarget.Deserialize(id, v);
                                // Merging into the existing object keeps its identity. A blank
                                // stored name keeps the current name, while the stored path and
                                // enabled flag always replace the current ones.
                                if (existing != null)
                                {
                                    existing.Name = !string.IsNullOrEmpty(parsed.Name) ? parsed.Name : existing.Name;
                                    existing.Path = parsed.Path;
                                    existing.Enabled = parsed.Enabled;
                                }
                                else SnsTargets.Add(parsed);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex) { Program.Log("settings load: " + ex.Message); }

            // Expand env vars in SaveFolder (%LOCALAPPDATA%, %USERPROFILE% inside a .ini value).
            // Only empty strings revert to default.
            if (string.IsNullOrWhiteSpace(SaveFolder))
            {
                SaveFolder = GetDefaultUserCaptureFolder();
            }
            else
            {
                try
                {
                    // Expands %VAR% references in a stored path, and keeps the original text if
                    // the expansion yields only whitespace.
                    string expanded = Environment.ExpandEnvironmentVariables(SaveFolder.Trim());
                    if (!string.IsNullOrWhiteSpace(expanded)) SaveFolder = expanded;
                    // Bare Downloads folder → CaptureToText subfolder.
                    if (IsBareDownloadsPath(SaveFolder))
                        SaveFolder = Path.Combine(SaveFolder, "CaptureToText");
                    // The folder is not created here. Creation is left to GetSaveFolder or
                    // TrySetSaveFolder.
                    if (!Directory.Exists(SaveFolder)) Program.Log("save folder not present yet (kept as configured): " + SaveFolder);
                }
                catch (Exception ex) { Program.Log("save folder expand: " + ex.Message); }
            }
            // From here on the values are normalised, so fields hold usable values whatever the
            // file contained.
            if (string.IsNullOrEmpty(Language)) Language = "en";
            I18n.SetLanguage(Language);
            if (string.IsNullOrWhiteSpace(UploadName)) UploadName = I18n.T("editor_upload_name_default");
            if (string.IsNullOrWhiteSpace(UploadEndpoint)) UploadEndpoint = "https://catbox.moe/user/api.php";
            if (string.IsNullOrWhiteSpace(ProxyMode)) ProxyMode = "system";
            // Falls back to 8080 for a port outside the valid TCP range.
            if (ProxyPort <= 0 || ProxyPort > 65535) ProxyPort = 8080;
            if (JpgQuality < 40) JpgQuality = 40;
            if (JpgQuality > 100) JpgQuality = 100;
            RecordMaxMinutes = RecordBudget.ClampMinutes(RecordMaxMinutes);
            // Final fallback to the default folder.
            if (string.IsNullOrWhiteSpace(SaveFolder))
            {
                SaveFolder = GetDefaultUserCaptureFolder();
            }
            // The hotkey policy runs before the reorder. The settings file is rewritten only when
            // it reports a change, and a failed rewrite is ignored.
            bool migrated = SanitizeDangerousHotkeys();
            EnsureSnsOrder();
            if (migrated) { try { Save(); } catch { } }
        }

        /// <summary>Applies recommended hotkey defaults where needed — see <see cref="HotkeyPolicy.ApplyRecommendedDefaultsWhereNeeded"/>.</summary>
        public static bool SanitizeDangerousHotkeys()
        {
            return HotkeyPolicy.ApplyRecommendedDefaultsWhereNeeded();
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first match, or null when no entry has
        /// the id.
        /// </summary>
        public static SnsTarget FindSns(string id)
        {
            foreach (SnsTarget s in SnsTargets)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Rewrites the whole file from the current fields. Values are written as they are,
        /// booleans as 1/0 to match Load, and the encoding is UTF-8 without a byte-order mark.
        /// </summary>
        public static void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# CaptureToText settings");
                sb.AppendLine("Language=" + Language);
                sb.AppendLine("RunAtStartup=" + B(RunAtStartup));
                sb.AppendLine("AutoOcr=" + B(AutoOcr));
                sb.AppendLine("AutoCopyText=" + B(AutoCopyText));
                sb.AppendLine("OpenNotepadAfterOcr=" + B(OpenNotepadAfterOcr));
                sb.AppendLine("AutoCopyImage=" + B(AutoCopyImage));
                sb.AppendLine("OpenEditorAfterCapture=" + B(OpenEditorAfterCapture));
                sb.AppendLine("UsePrtSc=" + B(UsePrtSc));
                sb.AppendLine("UseCtrlPrtScFull=" + B(UseCtrlPrtScFull));
                sb.AppendLine("HotkeyRegion=" + HotkeyRegion);
                sb.AppendLine("HotkeyFull=" + HotkeyFull);
                sb.AppendLine("HotkeyWindow=" + HotkeyWindow);
                sb.AppendLine("HotkeyOcr=" + HotkeyOcr);
                sb.AppendLine("HotkeyUrl=" + HotkeyUrl);
                sb.AppendLine("HotkeyGif=" + HotkeyGif);
                sb.AppendLine("GifPresetId=" + (GifPresetId ?? "std_3s"));
                sb.AppendLine("LiveOverlay=" + B(LiveOverlay));
                sb.AppendLine("HotkeyShare=" + HotkeyShare);
                sb.AppendLine("HotkeyProduct=" + HotkeyProduct);
                sb.AppendLine("SaveFolder=" + SaveFolder);
                sb.AppendLine("ImageFormat=" + ImageFormat);
                sb.AppendLine("JpgQuality=" + JpgQuality);
                sb.AppendLine("TopMostEditor=" + B(TopMostEditor));
                sb.AppendLine("ShowBalloon=" + B(ShowBalloon));
                sb.AppendLine("EnableUpload=" + B(EnableUpload));
                sb.AppendLine("UploadConsentAccepted=" + B(UploadConsentAccepted));
                sb.AppendLine("UploadName=" + UploadName);
                sb.AppendLine("UploadEndpoint=" + UploadEndpoint);
                sb.AppendLine("UploadAsJpeg=" + B(UploadAsJpeg));
                sb.AppendLine("ProxyMode=" + (ProxyMode ?? "system"));
                sb.AppendLine("ProxyHost=" + (ProxyHost ?? ""));
                sb.AppendLine("ProxyPort=" + ProxyPort);
                sb.AppendLine("EnableGoogle=" + B(EnableGoogle));
                sb.AppendLine("ShowUrlBar=" + B(ShowUrlBar));
                sb.AppendLine("SaveHistory=" + B(SaveHistory));
                sb.AppendLine("StartInTray=" + B(StartInTray));
                sb.AppendLine("FirstRunTrayTipShown=" + B(FirstRunTrayTipShown));
                // Only the written value is clamped. The field itself keeps whatever it holds.
                sb.AppendLine("RecordMaxMinutes=" + RecordBudget.ClampMinutes(RecordMaxMinutes));
                sb.AppendLine("StudioProductUrl=" + (StudioProductUrl ?? "https://products.example/studio/"));
                // Reorders SnsTargets in place before writing, so saving also changes the runtime
                // list order and the kakao fix-ups.
                EnsureSnsOrder();
                foreach (SnsTarget s in SnsTargets) sb.AppendLine("Sns." + s.Id + "=" + s.Serialize());
                File.WriteAllText(PathCfg, sb.ToString(), new UTF8Encoding(false));
                // Saving also applies the language and syncs the Run registry value, so toggling
                // RunAtStartup takes effect only through Save.
                I18n.SetLanguage(Language);
                ApplyStartup();
            }
            catch (Exception ex) { Program.Log("settings save: " + ex.Message); }
        }

        private static string B(bool v) { return v ? "1" : "0"; }

        /// <summary>
        /// Tries AppDataDir\captures first. Only if building that path throws does it try the
        /// Pictures folder, and then UserProfile\Pictures\CaptureToText.
        /// </summary>
        public static string GetDefaultUserCaptureFolder()
        {
            // 1) %LocalAppData%\CaptureToText\captures
            try
            {
                return Path.Combine(Program.AppDataDir, "captures");
            }
            catch { }
            // 2) Shell Pictures
            try
            {
                string pic = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (!string.IsNullOrWhiteSpace(pic))
                    return Path.Combine(pic, "CaptureToText");
            }
            catch { }
            // 3) Profile fallback when shell + LocalAppData unavailable
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures", "CaptureToText");
        }

        /// <summary>Absolute CaptureToText folder, created every call.</summary>
        public static string GetSaveFolder()
        {
            // Surrounding whitespace and double quotes are removed before environment variables
            // are expanded, so a pasted "C:\My Shots" works.
            string raw = string.IsNullOrWhiteSpace(SaveFolder) ? GetDefaultUserCaptureFolder() : Environment.ExpandEnvironmentVariables((SaveFolder ?? "").Trim().Trim('"'));
            if (IsBareDownloadsPath(raw))
                raw = Path.Combine(raw, "CaptureToText");
            try
            {
                Directory.CreateDirectory(raw);
                // On success the resolved path is written back into SaveFolder in memory only.
                // Nothing is saved to the file here.
                if (Directory.Exists(raw)) { SaveFolder = raw; return raw; }
            }
            catch (Exception ex) { Program.Log("GetSaveFolder: " + ex.Message); }
            string fallback = GetDefaultUserCaptureFolder();
            // If the configured folder cannot be created, the default folder is used. If that also
            // fails, the unresolved path is returned anyway.
            try { Directory.CreateDirectory(fallback); SaveFolder = fallback; return fallback; }
            catch (Exception ex2) { Program.Log("GetSaveFolder fallback: " + ex2.Message); return raw; }
        }

        /// <summary>Update where all captures are stored (ini + runtime). Creates folder + originals\ocr. False leaves previous path.</summary>
        public static bool TrySetSaveFolder(string path, out string resolved, out string error)
        {
            // Both out values start null. On failure error holds a reason, which is "empty" for
            // blank input and otherwise the exception message or the path that does not exist.
            resolved = null;
            error = null;
            if (string.IsNullOrWhiteSpace(path)) { error = "empty"; return false; }
            string expanded;
            try
            {
                expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                if (string.IsNullOrWhiteSpace(expanded)) { error = "empty"; return false; }
                // User picks the bare Downloads folder — use a CaptureToText subfolder.
                if (IsBareDownloadsPath(expanded))
                    expanded = Path.Combine(expanded, "CaptureToText");
                // A relative path is made absolute against the current directory. For example,
                // "shots" becomes <current dir>\shots.
                expanded = Path.GetFullPath(expanded);
            }
            catch (Exception ex) { error = ex.Message; return false; }
            try
            {
                Directory.CreateDirectory(expanded);
                // The originals and ocr subfolders are created up front, so later
                // GetOriginalsFolder and GetOcrFolder calls find them.
                Directory.CreateDirectory(Path.Combine(expanded, "originals"));
                Directory.CreateDirectory(Path.Combine(expanded, "ocr"));
            }
            catch (Exception ex) { error = ex.Message; return false; }
            if (!Directory.Exists(expanded)) { error = expanded; return false; }
            SaveFolder = expanded;
            // A failed Save still returns true. The new folder is then active for this run only,
            // and error carries the save message.
            try { Save(); } catch (Exception ex) { error = ex.Message; }
            resolved = expanded;
            Program.Log("SaveFolder user-set: " + expanded);
            return true;
        }

        /// <summary>
        /// Each call resolves and creates the save folder first, then the originals subfolder. A
        /// creation error is logged and the path is returned regardless.
        /// </summary>
        public static string GetOriginalsFolder()
        {
            string p = Path.Combine(GetSaveFolder(), "originals");
            try { Directory.CreateDirectory(p); } catch (Exception ex) { Program.Log("GetOriginalsFolder: " + ex.Message); }
            return p;
        }

        /// <summary>
        /// Same as GetOriginalsFolder but for the ocr subfolder.
        /// </summary>
        public static string GetOcrFolder()
        {
            string p = Path.Combine(GetSaveFolder(), "ocr");
            try { Directory.CreateDirectory(p); } catch (Exception ex) { Program.Log("GetOcrFolder: " + ex.Message); }
            return p;
        }

        private static bool IsBareDownloadsPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string a = Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                string d = Path.GetFullPath(GetDownloadsFolder().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.Equals(a, d, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the per-user shell-folder registry value and expands variables, since that value
        /// can contain references such as %USERPROFILE%. If the key, the value or the read fails,
        /// it falls back to UserProfile\Downloads.
        /// </summary>
        public static string GetDownloadsFolder()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    string v = k == null ? null : k.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
                    if (!string.IsNullOrWhiteSpace(v)) return Environment.ExpandEnvironmentVariables(v);
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// "jpg" and "jpeg" in any letter case select JPEG. Every other value, including null,
        /// selects PNG.
        /// </summary>
        public static System.Drawing.Imaging.ImageFormat GetImageFormat()
        {
            if (string.Equals(ImageFormat, "jpg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ImageFormat, "jpeg", StringComparison.OrdinalIgnoreCase))
                return System.Drawing.Imaging.ImageFormat.Jpeg;
            return System.Drawing.Imaging.ImageFormat.Png;
        }

        /// <summary>
        /// Follows GetImageFormat so the file extension matches the encoder chosen.
        /// </summary>
        public static string Ext
        {
            get { return GetImageFormat() == System.Drawing.Imaging.ImageFormat.Jpeg ? ".jpg" : ".png"; }
        }

        /// <summary>
        /// Writes to the current user's Run key. It prefers the exe installed under
        /// LocalAppData\CaptureToText, falls back to the running executable, and quotes the path
        /// for spaces. When disabled it removes the value without failing if the value is absent.
        /// </summary>
        private static void ApplyStartup()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (k == null) return;
                    if (RunAtStartup)
                    {
                        string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            @"CaptureToText\CaptureToText.exe");
                        if (!File.Exists(exe)) exe = System.Windows.Forms.Application.ExecutablePath;
                        k.SetValue("CaptureToText", "\"" + exe + "\"");
                    }
                    else
                    {
                        k.DeleteValue("CaptureToText", false);
                    }
                }
            }
            catch (Exception ex) { Program.Log("startup reg: " + ex.Message); }
        }
    }
}
