/*
 * Looks up user-interface text by key in one of sixteen per-language string tables. The static
 * constructor builds each table once from a flat key/value list through D. SetLanguage or
 * SetFromCulture picks the current code, kept in _lang. T reads that code's table, then falls back
 * to the English table, and finally returns the key itself, so a non-null key always yields a
 * non-null string. LanguageCodes lists the selectable codes, and LanguageDisplayName gives each
 * one a fixed label for a picker. All state is static and shared by the whole process, so a
 * language change applies to every later T call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CaptureToText {
  /// <summary>
  /// All tables are filled by the static constructor, which runs before any static member is first
  /// used. SetLanguage and T therefore never see an empty Packs.
  /// </summary>
  internal static class I18n {
    /// <summary>
    /// Current language code. It starts as en and is written only by SetLanguage. SetLanguage
    /// stores either an entry of LanguageCodes or one of the literals zh-Hant, zh-Hans or en, and
    /// all three are themselves in LanguageCodes. So _lang always names a table that the static
    /// constructor added.
    /// </summary>
    private static string _lang = "en";
    /// <summary>
    /// Maps a language code to its table. This outer comparer ignores case, so looking up ZH-HANS
    /// finds the zh-Hans table. The inner tables made by D compare keys ordinally, so translation
    /// keys are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Packs =
      new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Selectable codes in picker order. SetLanguage matches input against these ignoring case and
    /// stores the entry's own spelling. A new code needs a Packs line in the static constructor, or
    /// T serves it English. It also needs a case in LanguageDisplayName, or the picker shows the
    /// raw code.
    /// </summary>
    public static readonly string[] LanguageCodes = {
      "en", "ko", "ja", "zh-Hans", "zh-Hant", "es", "de", "fr", "pt", "ru", "vi", "th", "id", "tr", "it", "pl"
    };

    /// <summary>
    /// Read-only view of the current code; it changes only through SetLanguage or SetFromCulture.
    /// </summary>
    public static string Lang { get { return _lang; } }

    /// <summary>
    /// Returns a literal label for a picker entry. The labels are not looked up through T, so they
    /// read the same whatever the current language is. The full and partial suffixes are plain text
    /// and are not computed from how many keys a table holds.
    /// </summary>
    public static string LanguageDisplayName(string code) {
      // Null is treated as en. The code is lowercased with invariant rules so any casing matches,
      // and culture-specific mappings such as the Turkish dotless i cannot change it. Traced:
      // zh-Hant becomes zh-hant and hits the traditional Chinese case, and ZH-HANS hits the
      // simplified one.
      switch ((code ?? "en").ToLowerInvariant()) {
        case "en": return "English (full)";
        case "ko": return "한국어 (완전)";
        case "ja": return "日本語 (partial)";
        // Case labels are all lowercase because the switch value was lowercased first; a label
        // containing an uppercase letter could never match.
        case "zh-hans": return "简体中文 (partial)";
        case "zh-hant": return "繁體中文 (partial)";
        case "es": return "Español (partial)";
        case "de": return "Deutsch (partial)";
        case "fr": return "Français (partial)";
        case "pt": return "Português (partial)";
        case "ru": return "Русский (partial)";
        case "vi": return "Tiếng Việt (partial)";
        case "th": return "ไทย (partial)";
        case "id": return "Bahasa Indonesia (partial)";
        case "tr": return "Türkçe (partial)";
        case "it": return "Italiano (partial)";
        case "pl": return "Polski (partial)";
        // An unknown code comes back unchanged, in the caller's casing; for example, nl-NL returns
        // nl-NL. Null never reaches this branch, because it was replaced by en above.
        default: return code;
      }
    }

    /// <summary>
    /// Builds every table exactly once. Packs ignores case, so the spelling used here does not
    /// affect lookup. What matters is that there is one assignment per entry in LanguageCodes,
    /// which lets T find a table for any value _lang can hold.
    /// </summary>
    static I18n() {
      // T reads the English table directly with the indexer as its fallback. If en were missing,
      // any key absent from the current table would make T throw KeyNotFoundException.
      Packs["en"] = En();
      // Indexer assignment replaces an existing entry instead of throwing, so a repeated code
      // would keep the later table.
      Packs["ko"] = Ko();
      Packs["ja"] = Ja();
      Packs["zh-Hans"] = ZhHans();
      Packs["zh-Hant"] = ZhHant();
      Packs["es"] = Es();
      Packs["de"] = De();
      Packs["fr"] = Fr();
      Packs["pt"] = Pt();
      Packs["ru"] = Ru();
      Packs["vi"] = Vi();
      Packs["th"] = Th();
      Packs["id"] = Id();
      Packs["tr"] = Tr();
      Packs["it"] = It();
      Packs["pl"] = Pl();
    }

    /// <summary>
    /// Sets the current language, tolerating case differences and Chinese regional forms. It
    /// resolves in order: first an exact case-insensitive match in LanguageCodes, then any other zh
    /// code mapped to one of the two Chinese tables, and finally English. Non-Chinese regional
    /// codes are not trimmed here, so fr-CA gives en; SetFromCulture trims to two letters before
    /// calling.
    /// </summary>
    public static void SetLanguage(string code) {
      // Null or empty input is replaced with en, which the loop below then matches.
      if (string.IsNullOrEmpty(code)) code = "en";
      // Linear scan where the first case-insensitive match wins, so ko, KO and Ko all set _lang to
      // ko.
      foreach (var c in LanguageCodes)
        if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) {
          // Storing c rather than code keeps _lang in the spelling used by LanguageCodes and the
          // static constructor.
          _lang = c;
          // Returning here stops the Chinese and English fallbacks below from overwriting the
          // match.
          return;
        }
      // Reached only by zh codes that are not exactly zh-Hans or zh-Hant, such as zh, zh-CN, zh-TW
      // or zh-Hant-HK.
      if (code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) {
        // Picks traditional if the code contains hant, TW or HK anywhere, ignoring case, and
        // simplified otherwise. Traced: zh-TW contains TW and gives zh-Hant, and zh-Hant-HK
        // contains hant and gives zh-Hant. zh-CN and plain zh contain none of them and give
        // zh-Hans. Because this is a substring search, the letters tw or hk appearing anywhere in
        // the code also count.
        _lang = code.IndexOf("hant", StringComparison.OrdinalIgnoreCase) >= 0
          || code.IndexOf("TW", StringComparison.OrdinalIgnoreCase) >= 0
          || code.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0
          ? "zh-Hant" : "zh-Hans";
        // Both results are entries of LanguageCodes, so _lang still names an existing table.
        return;
      }
      // Any other code, such as nl or fr-CA, selects English rather than keeping the previous
      // language.
      _lang = "en";
    }

    /// <summary>
    /// Chooses the language from the current UI culture name and passes SetLanguage a code it
    /// accepts. Korean, Japanese and Chinese are tested first, and any other culture is cut to its
    /// first two letters. Traced: de-DE gives de, pt-BR gives pt, zh-TW gives zh-Hant and zh-CN
    /// gives zh-Hans. nl-NL gives nl, which SetLanguage turns into en.
    /// </summary>
    public static void SetFromCulture() {
      // Any exception while reading the culture or choosing a code ends in English, so choosing
      // the language cannot fail the caller.
      try {
        // Name is a string such as ko-KR. The invariant culture's name is empty, which has fewer
        // than two characters and reaches the final else, giving en.
        var c = CultureInfo.CurrentUICulture.Name;
        // The traditional Chinese test must come before the general zh test, because zh-TW and
        // zh-Hant-TW also start with zh. The prefix tests ignore case, but the zh-TW and zh-HK
        // comparisons are exact. Korean and Japanese would give the same result through the
        // two-letter branch.
        if (c.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) SetLanguage("ko");
        else if (c.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) SetLanguage("ja");
        else if (c.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) || c == "zh-TW" || c == "zh-HK")
          SetLanguage("zh-Hant");
        else if (c.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) SetLanguage("zh-Hans");
        else if (c.Length >= 2) SetLanguage(c.Substring(0, 2));
        else SetLanguage("en");
      } catch { SetLanguage("en"); }
    }

    /// <summary>
    /// Returns the text for key in the current language, else the English text, else the key
    /// itself. Traced: with _lang th and key tab_formats, the Thai table lacks the key, so the
    /// English Formats is returned. A key that is in no table, such as missing_key, returns
    /// missing_key, so a gap shows up as the raw key on screen instead of an exception. A null key
    /// is not allowed, because Dictionary.ContainsKey throws ArgumentNullException.
    /// </summary>
    public static string T(string key) {
      Dictionary<string, string> pack;
      // Keys compare ordinally, so Tab_General does not match tab_general. It misses here and in
      // English, and the key itself is returned.
      if (Packs.TryGetValue(_lang, out pack) && pack.ContainsKey(key))
        return pack[key];
      // English fallback, read through the indexer because the static constructor always adds en.
      if (Packs["en"].ContainsKey(key)) return Packs["en"][key];
      // Returns the key unchanged when neither table has it.
      return key;
    }

    /// <summary>
    /// Builds a table from alternating arguments, where even indexes are keys and the following odd
    /// index is the value. The condition i + 1 &lt; kv.Length stops before a trailing key that has
    /// no value, so an odd-length list drops its last element. For example, with five items, pairs
    /// (0,1) and (2,3) are stored and index 4 is ignored. An empty list gives an empty table.
    /// </summary>
    private static Dictionary<string, string> D(params string[] kv) {
      // The ordinal comparer matches keys exactly, including case, which is how T looks them up.
      var d = new Dictionary<string, string>(StringComparer.Ordinal);
      // Indexer assignment lets a repeated key overwrite the earlier one instead of throwing, so
      // the last occurrence wins. En and Ko both list main_textract twice with the same value.
      for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
      return d;
    }

    /// <summary>
    /// The English table is the reference key set: T falls back to it for every key another table
    /// lacks. A key added only here shows in English under every language until it is translated.
    /// Values containing {n} are composite format strings, and a translation must use the same
    /// indexes, because T may return either version for the same call.
    /// </summary>
    private static Dictionary<string, string> En() {
      // help_body uses indexes {0} through {7}, and record_hint_manual uses {0} through {4}.
      // Formatting with fewer arguments than the highest index plus one throws FormatException.
      // Arguments bind by index, not by their position in the text; record_saved, for example,
      // shows {1} before {0}. Literals joined with + form one value, and each \r\n pair is a line
      // break.
      return D(
        "app_title", "CaptureToText",
        "tray_make_screenshot", "Make a screenshot",
        "tray_make_fullscreen", "Fullscreen screenshot (pick monitor)…",
        "status_copied_clipboard", "Copied image to clipboard (not auto-saved)",
        "tray_make_window", "Capture active window",
        "tray_options", "Options...",
        "tray_open_main", "Open main window",
        "tray_history", "Original capture history",
        "tray_about", "About",
        "tray_exit", "Exit",
        "tray_ocr_clip", "OCR from clipboard",
        "tray_textract", "Text extractor",
        // record
        "tray_record_region", "Record region…",
        "tray_record_full", "Record full screen (click monitor 1·2·3…)…",
        "tray_record_stop", "Stop recording",
        "record_pick_monitor_title", "Select monitor to record",
        "record_pick_monitor_hint", "Click the monitor to record (large number on each screen). Esc to cancel.",
        "record_pick_click_here", "Click this screen to record",
        "record_monitor_n", "Monitor {0}",
        "record_monitor_primary", "Primary",
        "record_monitor_selected", "Monitor:",
        // gif
        "tray_gif_region", "Ctrl+Shift+G · Short GIF (region)…",
        "tray_gif_from_last", "Last video → GIF (ffmpeg)",
        "gif_pick_title", "GIF length",
        "gif_pick_tip", "Pick length. On capture overlay the current region is used (no re-select). Red frame + countdown while recording.",
        "gif_preset_fmt", "{0}s · {1} fps · {2} frames — {3}",
        "gif_use_hover_1s", "hover / one click",
        "gif_use_quick_2s", "short action",
        "gif_use_std_3s", "standard product",
        "gif_use_detail_5s", "detail / scroll options",
        "gif_use_smooth_3s", "smoother 3s",
        "gif_use_long_8s", "option steps / long hover",
        "gif_use_long_10s", "long scroll / walkthrough",
        "gif_use_hq_5s", "HQ 5s product",
        "gif_use_long_12s", "Coupang option walk",
        "gif_use_long_15s", "Wadiz / story scroll",
        "gif_use_long_20s", "full detail walkthrough",
        "gif_use_mall_hq_10s", "Naver detail HQ 1280",
        "live_overlay_hint", "Drag to select · Esc cancel",
        "opt_live_overlay", "Live overlay (do not freeze video)",
        "opt_live_overlay_tip", "Naver/Coupang/Wadiz: keep product video playing while selecting. Off = classic frozen Lightshot still.",
        // f6 quick share / product
        "tray_f6_share_916", "Ctrl+Shift+H · Quick share 9:16",
        "tray_f6_share_11", "Quick share 1:1",
        "tray_f6_share_last_video", "Share last recording",
        "tray_f7_product_page", "Ctrl+Shift+B · Product page (Studio handoff)",
        "tray_product_split_capture", "Product page → split (region)…",
        "tray_product_split_file", "Product page → split (file)…",
        "product_split_done", "Split into {0} panels.\nOpen MGT Easy and drag 01-hero / 02-detail… into slots.",
        "product_split_too_short", "Image too short to split. Capture a taller product detail page.",
        "product_split_fail", "Could not split the image.",
        "product_split_working", "Splitting product page…",
        "after_install_ready", "Install finished. This window is ready — or use the tray icon by the clock.",
        "tray_first_run_tip", "Double-click = region capture, menu = main window",
        "tray_still_running", "Double-click = region capture, menu = main window",
        "f6_quick_share", "Quick share",
        "f6_share_done", "Image ready to share (clipboard + folder). Post from your SNS app.",
        "f6_share_video_hint", "Video selected in Explorer — attach/upload in your SNS app.",
        "f6_no_image", "No recent image or recording found. Capture first.",
        "f2_gif_need_ffmpeg", "ffmpeg not found. Sharing the video file instead. Or use Ctrl+Shift+G · Short GIF (region).",
        "f7_product_page", "Product page",
        "f7_handoff_done", "Draft folder opened + Vallevel Studio MGT Easy.\nAdd photos to slots and fill title/price.",
        "opt_start_in_tray", "Start in system tray (hide main window)",
        "record_stop", "Stop",
        "record_started", "Recording (built-in)…",
        "record_already", "Already recording — stop first.",
        "record_region_small", "Region too small to record.",
        "record_fail", "Recording failed:",
        "record_saved", "Recording saved ({1} frames):\n{0}",
        "record_saved_dual", "Recording saved ({1} frames):\nPlay (Windows): {0}\nLossless: {2}",
        "record_size_limit", "Recording stopped — AVI files break past ~2 GB (file format, not a quota).",
        "record_time_limit", "Recording stopped — time limit ({0} min).",
        "options_section_record", "Screen recording",
        "record_max_minutes", "Max minutes (0 = until you press Stop)",
        "record_hint_manual", "Runs until you press Stop. At {2}×{3} @ {4} fps the AVI format fills ~{0} in about {1} min, then stops so the file stays playable. That ~2 GB is an AVI limit, not a product quota.",
        "record_hint_time_ok", "Your {0} min would be about {1}. AVI breaks past ~{3}, so this resolution ({4}×{5} @ {6} fps) would auto-stop around {2} min.",
        "record_hint_time_hits_avi", "Your {0} min would need about {1}. AVI cannot go past ~{3}, so this resolution ({4}×{5} @ {6} fps) auto-stops around {2} min. Pick a shorter time to stay under that.",
        "tray_edit_text", "Edit last OCR text in Notepad",
        "tray_fetch_url", "Fetch page text (URL)",
        "main_textract", "Text extract",
        "tip_textract", "Text extractor (OCR)",
        "textract_title", "Text extractor",
        "textract_copy_all", "Copy all text",
        "textract_notepad", "Notepad",
        "textract_hint", "Drag to select text area  ·  Esc cancel",
        "textract_lines", "lines",
        "textract_empty", "No text found",
        "textract_copied", "Copied",
        "textract_copied_n", "Copied {0} chars",
        "textract_line_copied", "Line copied",
        "textract_done", "Text extract {0} chars / {1} lines",
        "textract_empty_hint", "Drag a larger area with clear text",
        "textract_select_hint", "Click/drag words · Shift range · Ctrl toggle",
        "textract_n_selected", "{0} lines selected",
        "textract_n_words_selected", "{0} words selected",
        "textract_fail", "OCR failed",
        "textract_fail_hint", "Install a Windows OCR language pack (Settings → Time & language → Language), then try again. Esc closes.",
        "textract_copy_selected", "Copy selection",
        "textract_close", "Close",
        "textract_working", "Reading text… (Esc cancel)",
        "textract_words", "words",
        "textract_all_selected", "All text selected",
        "textract_mask", "Mask PII",
        "textract_mask_blur", "Blur PII on image",
        "textract_mask_copied", "Masked text copied",
        "textract_mask_blurred", "PII regions blurred",
        "textract_mask_none", "No phone/email found",
        "tray_file_ocr", "OCR image file…",
        "main_file_ocr", "File OCR",
        "url_empty", "Enter a URL first (example: https://example.com)",
        "session_to_markup", "Markup",
        "session_to_extract", "Text extract",
        "session_one_screen", "One screen: Tab switches markup ↔ text extract",

        "options_title", "Options",
        "tab_general", "General",
        "tab_hotkeys", "Hotkeys",
        "tab_formats", "Formats",
        "tab_advanced", "Advanced",
        "btn_ok", "OK",
        "btn_cancel", "Cancel",
        "btn_apply", "Apply",
        "btn_close", "Close",
        "btn_browse", "Browse...",
        "custom1", "Custom 1",
        "custom2", "Custom 2",
        "open_downloads", "Open Downloads",
        "open_history", "Open originals",
        "company_home", "VALLEVEL CORP. website",
        "help_title", "Help",
        "help_quick_title", "Capture, mark, save — in seconds",
        "help_body",
          "ONE SCREEN (no second window)\r\n\r\n" +
          "1. CAPTURE MODES\r\n" +
          "   A Markup region   {0}  — draw tools, save/copy\r\n" +
          "   B Text extract    {3}  — purple boxes, copy text\r\n" +
          "   C Full screen     {1}\r\n" +
          "   Window            {2}\r\n" +
          "   Tab switches A↔B in the same session\r\n\r\n" +
          "2. MARKUP\r\n" +
          "   P Pen · H Marker · A Arrow · R Rect · T Text · N Number · B Blur\r\n" +
          "   Ctrl+Z Undo · Ctrl+O → extract mode · Esc Close\r\n\r\n" +
          "3. TEXT EXTRACT\r\n" +
          "   Drag region → word boxes → click/drag words · Shift range · Ctrl toggle\r\n" +
          "   Ctrl+A select all · Ctrl+C copy · Ctrl+S save · Right-click menu\r\n" +
          "   Mask PII · File OCR from tray · Esc cancel OCR\r\n\r\n" +
          "4. FINISH\r\n" +
          "   Ctrl+C image · Ctrl+S save · Ctrl+Shift+S Save As\r\n\r\n" +
          "OTHER\r\n   URL text  {4}\r\n\r\n" +
          "FILES\r\n   My folder: {5}\r\n   Originals: {6}\r\n\r\n" +
          "Options → Hotkeys. Win+Shift+S/T/R stay with Windows.\r\n\r\n{7}",
        "lang", "Language:",
        "run_startup", "Run CaptureToText when Windows starts",
        "open_editor", "Open editor after capture (heavy · off by default)",
        "use_prtsc", "PrintScreen = region capture",
        "ctrl_prtsc_full", "Shift+PrintScreen = fullscreen capture",
        "auto_ocr", "Auto OCR after capture (default off)",
        "auto_copy_text", "Copy recognized text to clipboard",
        "open_notepad_after_ocr", "Also open Windows Notepad after OCR (optional)",
        "editor_notepad_title", "OCR text pad",
        "editor_notepad_save", "Save text",
        "editor_notepad_save_as", "Save text as…",
        "editor_notepad_copy", "Copy text",
        "editor_notepad_win", "Windows Notepad…",
        "editor_notepad_saved", "Text saved: {0}",
        "editor_notepad_hint", "Edit OCR text here. Save writes to your save folder\\ocr. Windows Notepad is optional (Options).",
        "auto_copy_image", "Copy image to clipboard after capture",
        "topmost_editor", "Keep editor always on top",
        "save_folder", "My save folder:",
        "main_save_folder", "My folder",
        "main_save_folder_tip", "Change or open the folder where Ctrl+S saves captures",
        "tray_open_save_folder", "Open my save folder",
        "tray_change_save_folder", "Change save folder",
        "save_folder_dialog_title", "Save folder",
        "save_folder_changed", "Save folder:",
        "save_folder_copy_path", "Copy path",
        "save_folder_path_copied", "Path copied:",
        "tip_save_as_short", "Shift+click / right-click = Save As",
        "image_format", "Image format:",
        "jpg_quality", "JPEG quality:",
        "show_balloon", "Show tray notifications",
        "options_section_ocr", "Text extract · OCR",
        "hotkey_section_ls", "Capture",
        "hotkey_section_ctt", "CaptureToText",
        "hotkey_section_tools", "GIF · Share · Product",
        "hotkey_region", "Region capture",
        "hotkey_gif", "Short GIF (region)",
        "hotkey_share", "Quick share 9:16",
        "hotkey_product", "Product page handoff",
        "hotkey_full", "Full-screen capture",
        "hotkey_window", "Active window",
        "hotkey_ocr", "Text extract (OCR)",
        "hotkey_url", "URL text",
        "hotkey_note", "While CTT is running, your shortcuts are registered first (Lightshot-style). Browser keys may still be used as capture keys. Click a box and press a chord. Esc cancel · Delete clear. Hard-blocked: Win · Alt+Tab · Alt+F4 · Alt+Shift · Alt+PrtSc.",
        "hotkey_press", "Press a new shortcut. Esc cancels · Delete clears.",
        "hotkey_clear", "Clear",
        "hotkey_reset", "Restore defaults",
        "hotkey_invalid", "Recommended: PrintScreen / Shift+PrintScreen. Win and Alt+PrintScreen are reserved by Windows.",
        "hotkey_invalid_named", "The shortcut for {0} is invalid.",
        "hotkey_duplicate", "{0} and {1} both use {2}. Choose different shortcuts.",
        "hotkey_prtsc_conflict", "PrintScreen is already enabled in General settings.",
        "hotkey_ctrl_prtsc_conflict", "Fullscreen hotkey conflicts with another binding.",
        "hotkey_reject_altshift", "Alt+Shift conflicts with Windows input-language switch. Use Ctrl+F12 or Shift+F12.",
        "fmt_png", "PNG (recommended)",
        "fmt_jpg", "JPEG",
        "adv_upload", "Enable upload (off by default)",
        "tab_share", "Share",
        "upload_name", "Upload name",
        "upload_path", "Upload URL",
        "upload_hint", "OFF by default. Third-party host (e.g. catbox.moe) gets a public image URL. First upload asks for consent. No silent fallback host.",
        "upload_disabled", "Upload is disabled. Enable it in Options → Advanced.",
        "upload_consent_title", "Third-party upload consent",
        "upload_consent_body",
          "This will upload your screenshot to a third-party host configured in Options (default: catbox.moe).\n\n" +
          "The image may become a public permanent URL. Do not upload private, confidential, or personal data.\n\n" +
          "OCR stays local on your PC.\n\nContinue and allow uploads?",
        "upload_consent_denied", "Upload cancelled — consent not given.",
        "upload_endpoint_blocked", "This upload endpoint is blocked for safety (no silent alternate hosts).",
        "lang_support_note", "Full UI: English, Korean. Other listed languages are partial (fall back to English).",
        "upload_as_jpeg", "Upload as JPEG",
        "upload_jpeg_quality", "JPEG quality (upload):",
        "tab_proxy", "Proxy",
        "proxy_none", "No proxy (direct connection)",
        "proxy_system", "Use system proxy settings",
        "proxy_manual", "Manual proxy settings",
        "proxy_host", "HTTP(S) proxy:",
        "proxy_port", "Port:",
        "proxy_hint", "Proxy applies to upload and reverse-image search (none / system / manual).",
        "win_snip", "Windows Snip (Win+Shift+S)",
        "win_snip_hint", "Also open Windows Snipping Tool (Win+Shift+S).",
        "tray_win_snip", "Windows screen snip…",
        "sns_use", "On",
        "sns_name", "Name",
        "sns_path", "Path / URL / App",
        "sns_hint", "Order: 1 KakaoTalk first. Enable and set path for each app.",
        "btn_open_folder", "Open",
        "save_folder_hint", "Type a path or Browse. Applied immediately. All captures, originals\\ and ocr\\ go here. Ctrl+S uses this folder; Save As lets you pick another path.",
        "adv_extra", "Extras: OCR (Ctrl+O), number (N), blur (B), window capture, original history.",

        "tip_pen", "Pen (P)",
        "tip_line", "Line (L)",
        "tip_arrow", "Arrow (A)",
        "tip_rect", "Rectangle (R)",
        "tip_marker", "Marker (H)",
        "tip_text", "Text (T)",
        "tip_color", "Color",
        "tip_thickness", "Line size",
        "tip_reset_draw", "Clear drawings",
        "editor_reset_done", "  Drawings cleared",
        "tip_product_clarity", "Product clarity",
        "editor_product_clarity_done", "  Product clarity {0}/3",
        "editor_product_clarity_off", "  Product clarity off",
        "editor_product_clarity_fail", "  Product clarity failed",
        "tip_undo", "Undo (Ctrl+Z)",
        "tip_upload", "Upload",
        "tip_share", "Share",
        "tip_google", "Google Lens",
        "tip_print", "Print",
        "tip_copy", "Copy (Ctrl+C)",
        "tip_save", "Save (Ctrl+S)",
        "tip_save_as", "Save As (Ctrl+Shift+S)",
        "tip_close", "Close (Esc)",
        "share_empty", "Set SNS paths in Options → Share.",
        "folder_browse_title", "Choose screenshot folder",
        "share_app_title", "Choose share app",
        "folder_create_fail", "Could not create save folder:",
        "adv_google", "Enable Google reverse image search",
        "adv_url_bar", "Show URL page-text bar in main window",
        "adv_history", "Keep untouched originals in capture history",

        // Main window
        "main_region", "Capture",
        "main_full", "Full (pick monitor)…",
        "main_window", "Window",
        "main_ocr", "OCR",
        "main_textract", "Text extract",
        "main_edit_text", "Notepad",
        "main_options", "Options",
        "main_history", "Originals",
        "main_log", "Log",
        "main_log_empty", "Ready.\r\n\r\n• PrintScreen — region\r\n• Shift+PrintScreen — full screen\r\n• Shift+F12 — text extract (OCR)\r\n\r\nActions appear here. Use My folder for saves.",
        "main_url", "URL",
        "main_fetch", "Fetch page",
        "about_text", "CaptureToText — capture, markup, OCR and text editing.\n\nVALLEVEL CORP.\n\nVersion {0}\nhttps://vallevelstudio.example/",
        "status_ready", "Ready",
        "status_saved", "Settings saved.",
        "status_saved_path", "Saved to:\n{0}",
        "status_notepad_opened", "Opened text in Notepad.",
        "status_capture_busy", "A capture or editor is already open.",
        "tray_force_unlock", "Unlock capture (if stuck)",
        "tray_force_unlock_done", "Capture unlocked. Try hotkey again.",
        // Editor
        "editor_title", "Editor",
        "editor_window_title", "CaptureToText Editor  v{0}",
        "editor_status_hint", "  Pick a tool on the right  ·  Ctrl+C copy  ·  Ctrl+S save  ·  F1 help",
        "editor_ocr_placeholder", "Press Extract text — results appear in this window.\r\nCopy / save from the toolbar here.",
        "editor_ocr_label", "  OCR / notes",
        "editor_textract_btn", "Extract text",
        "editor_textract_menu", "Extract text (OCR)…",
        "editor_ocr_running", "(Running OCR… please wait)",
        "editor_textract_done_hint", "Edit · copy / save in this window",
        "ocr_window_title", "CaptureToText OCR  v{0}",
        "ocr_window_hint", "Extract, copy, and save here. Tab on the overlay = word boxes.",
        "ocr_window_opened", "OCR window opened",
        "editor_more_tools", "More tools & colors",
        "editor_save", "Save  Ctrl+S",
        "editor_copy", "Copy  Ctrl+C",
        "editor_ocr", "OCR",
        "editor_help", "Help",
        "editor_more", "More …",
        "editor_save_as", "Save as…  Ctrl+Shift+S",
        "editor_print", "Print",
        "editor_google", "Google image search",
        "editor_upload", "Upload",
        "editor_share_link", "Share link",
        "editor_close", "Close  Esc",
        "editor_line", "Line",
        "editor_oval", "Oval",
        "editor_color_pick", "Pick color",
        "editor_thickness", "Line {0}px",
        "editor_color", "Color  {0}",
        "editor_saved", "  Saved  {0}",
        "editor_save_fail", "  Save failed — choose another folder: {0}",
        "editor_nothing_undo", "Nothing to undo",
        "editor_undo", "Undo",
        "editor_picked", "Picked {0}",
        "editor_number", "Number stamp {0} (next {1})",
        "editor_text_title", "Text",
        "text_size_normal", "Default",
        "text_size_large", "Large",
        "text_size_xlarge", "Larger",
        "editor_blur_done", "Blur/pixelate applied",
        "editor_copied", "Copied image to clipboard",
        "editor_upload_name_default", "Default upload",
        "tip_number", "Number (N)",
        "tip_blur", "Blur (B)",
        "tip_more", "More tools",
        "tip_light_shadow", "Product look",
        "tip_product_photo", "Product look",
        // Small popups
        "group_ocr", "OCR / editor",
        "group_record", "Record",
        "group_media", "GIF / video",
        "group_product", "Product page",
        "group_share", "Share",
        "group_folder", "Folders",
        "group_system", "System",
        "action_more", "More",
        "capture_drag_hint", "Drag to select · Esc cancel",
        "gif_done_title", "GIF saved",
        "gif_done_copy", "Copy path",
        "group_ocr_copy", "Copy OCR text",
        "textract_side_working", "Saved working text (no Notepad)",
        "textract_side_no_notepad", "Windows Notepad not opened",

        // Editor light & shadow (product-photo look)
        "editor_light_l1", "Light·shadow 1 — subtle  (Ctrl+1)",
        "editor_light_l2", "Light·shadow 2 — medium  (Ctrl+2)",
        "editor_light_l3", "Light·shadow 3 — strong  (Ctrl+3)",
        "editor_light_done", "Light·shadow level {0} applied (Ctrl+Z undo)",
        "editor_light_fail", "Light·shadow correct failed",
        "editor_trim_margins", "Auto crop margins  (Ctrl+Shift+T)",
        "editor_trim_done", "Margins cropped",
        "editor_trim_none", "No extra margins to crop",
        "editor_trim_fail", "Margin crop failed",
        "editor_whiten_bg", "Whiten background  (Ctrl+Shift+W)",
        "editor_whiten_done", "Background whitened",
        "editor_whiten_fail", "Whiten failed",
        "editor_product_pack", "Product pack: crop + white + light 1  (Ctrl+0)",
        "editor_product_pack_done", "Product pack applied (crop · white · light 1)",
        "editor_product_pack_fail", "Product pack failed"
      );
    }

    /// <summary>
    /// Korean table, labelled full by LanguageDisplayName. Some keys appear in a different order
    /// than in English, which does not matter to D because only the pairing counts. Any key this
    /// table lacks still falls back to English through T.
    /// </summary>
    private static Dictionary<string, string> Ko() {
      // Placeholder indexes follow the English strings. record_saved_dual keeps {0}, {1} and {2},
      // and help_body keeps {0} through {7}, so the same format arguments work for both languages.
      return D(
        "app_title", "CaptureToText",
        "tray_make_screenshot", "스크린샷 찍기",
        "tray_make_fullscreen", "전체 화면 스크린샷 (모니터 선택)…",
        "status_copied_clipboard", "클립보드에 복사됨 (자동 저장 안 함)",
        "tray_make_window", "활성 창 캡처",
        "tray_options", "옵션...",
        "tray_open_main", "메인 창 열기",
        "tray_history", "원본 캡처 기록 폴더",
        "tray_about", "정보",
        "tray_exit", "종료",
        "tray_ocr_clip", "클립보드 OCR",
        "tray_textract", "텍스트 추출기",
        "tray_record_region", "영역 녹화…",
        "tray_record_full", "전체 화면 녹화 (모니터 클릭 선택)…",
        "tray_record_stop", "녹화 중지",
        "record_pick_monitor_title", "녹화할 모니터 선택",
        "record_pick_monitor_hint", "큰 번호가 뜬 모니터를 클릭하세요. Esc 취소.",
        "record_pick_click_here", "이 화면을 클릭하면 녹화",
        "record_monitor_n", "모니터 {0}",
        "record_monitor_primary", "주 모니터",
        "record_monitor_selected", "선택 모니터:",
        "tray_gif_region", "Ctrl+Shift+G · 짧은 GIF (영역)…",
        "tray_gif_from_last", "최근 영상→GIF (ffmpeg)",
        "gif_pick_title", "GIF 길이 선택",
        "gif_pick_tip", "길이를 고르세요. 캡처 오버레이에서는 지금 고른 영역을 그대로 쓰며 다시 드래그하지 않습니다. 녹화 중 빨간 테두리·카운트다운 표시.",
        "gif_preset_fmt", "{0}초 · {1} fps · {2}장 — {3}",
        "gif_use_hover_1s", "호버/클릭 한 번",
        "gif_use_quick_2s", "짧은 동작",
        "gif_use_std_3s", "기본 상품 데모",
        "gif_use_detail_5s", "상세·스크롤·옵션",
        "gif_use_smooth_3s", "더 부드러운 3초",
        "gif_use_long_8s", "옵션 단계·긴 호버",
        "gif_use_long_10s", "긴 스크롤·시연",
        "gif_use_hq_5s", "HQ 5초 상품",
        "gif_use_long_12s", "쿠팡 옵션 단계",
        "gif_use_long_15s", "와디즈·스토리 스크롤",
        "gif_use_long_20s", "상세 전체 시연",
        "gif_use_mall_hq_10s", "네이버 상세 HQ 1280",
        "live_overlay_hint", "드래그해서 영역 · Esc 취소",
        "opt_live_overlay", "라이브 오버레이 (영상 정지 안 함)",
        "opt_live_overlay_tip", "네이버/쿠팡/와디즈: 영역 선택 중에도 상품 영상이 재생됩니다. 끄면 예전 Lightshot 정지 스냅샷.",
        "tray_f6_share_916", "Ctrl+Shift+H · 빠른 공유 9:16",
        "tray_f6_share_11", "빠른 공유 1:1",
        "tray_f6_share_last_video", "최근 녹화 공유",
        "tray_f7_product_page", "Ctrl+Shift+B · 상품 페이지 (스튜디오 연동)",
        "tray_product_split_capture", "상품 페이지 분할 (영역 캡처)…",
        "tray_product_split_file", "상품 페이지 분할 (파일 선택)…",
        "product_split_done", "{0}장으로 분할했습니다.\nMGT Easy를 열고 01-hero / 02-detail… 을 슬롯에 넣으세요.",
        "product_split_too_short", "이미지가 너무 짧습니다. 세로로 긴 상품 상세를 캡처하세요.",
        "product_split_fail", "이미지를 분할하지 못했습니다.",
        "product_split_working", "상품 페이지 분할 중…",
        "after_install_ready", "설치가 끝났습니다. 이 창에서 바로 쓰거나, 시계 옆 트레이 아이콘을 확인하세요.",
        "tray_first_run_tip", "더블클릭=영역 캡처, 메뉴=메인 창",
        "tray_still_running", "더블클릭=영역 캡처, 메뉴=메인 창",
        "f6_quick_share", "빠른 공유",
        "f6_share_done", "공유 준비 완료 (클립보드 + 폴더). SNS 앱에서 올리면 됩니다.",
        "f6_share_video_hint", "탐색기에서 영상을 선택했습니다. SNS 앱에서 첨부·업로드하세요.",
        "f6_no_image", "최근 이미지/녹화가 없습니다. 먼저 캡처하세요.",
        "f2_gif_need_ffmpeg", "ffmpeg가 없습니다. 영상 파일을 공유합니다. 또는 Ctrl+Shift+G · 짧은 GIF(영역)을 쓰세요.",
        "f7_product_page", "상품 페이지",
        "f7_handoff_done", "초안 폴더를 열고 melnorex 스튜디오 MGT Easy를 열었습니다.\n사진 슬롯에 넣고 제목·가격을 채우세요.",
        "opt_start_in_tray", "시작 시 트레이만 (메인 창 숨김)",
        "record_stop", "중지",
        "record_started", "자체 녹화 중…",
        "record_already", "이미 녹화 중입니다. 먼저 중지하세요.",
        "record_region_small", "녹화 영역이 너무 작습니다.",
        "record_fail", "녹화 실패:",
        "record_saved", "녹화 저장 ({1}프레임):\n{0}",
        "record_saved_dual", "녹화 저장 ({1}프레임):\n재생(윈도우): {0}\n무손실: {2}",
        "record_size_limit", "녹화 중지 — AVI는 약 2GB를 넘으면 파일이 깨집니다(형식 한계, 임의 용량 제한 아님).",
        "record_time_limit", "녹화 중지 — 설정한 시간({0}분).",
        "options_section_record", "화면 녹화",
        "record_max_minutes", "최대 분 (0 = 직접 중지할 때까지)",
        "record_hint_manual", "중지 버튼을 누를 때까지 녹화합니다. 이 화면 {2}×{3} @ {4}fps면 약 {1}분 뒤에 AVI가 {0} 근처가 되어, 파일이 깨지기 전에 자동 중지합니다. 약 2GB는 AVI 형식 한계이며 임의로 정한 용량 제한이 아닙니다.",
        "record_hint_time_ok", "선택한 {0}분이면 약 {1}입니다. AVI는 약 {3}를 넘으면 깨지므로, 이 해상도({4}×{5} @ {6}fps)에서는 대략 {2}분에 자동 중지합니다.",
        "record_hint_time_hits_avi", "선택한 {0}분이면 약 {1}가 필요합니다. AVI는 약 {3}를 넘으면 깨져서, 이 해상도({4}×{5} @ {6}fps)에서는 대략 {2}분에 자동 중지합니다. 더 짧게 두면 용량도 줄어듭니다.",
        "tray_edit_text", "최근 OCR 텍스트 메모장 편집",
        "tray_fetch_url", "웹페이지 텍스트 가져오기",
        "main_textract", "텍스트 추출",
        "tip_textract", "텍스트 추출기 (OCR)",
        "textract_title", "텍스트 추출기",
        "textract_copy_all", "모든 텍스트 복사",
        "textract_notepad", "메모장",
        "textract_hint", "드래그로 텍스트 영역을 선택하세요  ·  Esc 취소",
        "textract_lines", "줄",
        "textract_empty", "인식된 텍스트 없음",
        "textract_copied", "복사됨",
        "textract_copied_n", "{0}자 복사됨",
        "textract_line_copied", "한 줄 복사됨",
        "textract_done", "텍스트 추출 {0}자 / {1}줄",
        "textract_empty_hint", "글자가 보이도록 더 넓게 드래그하세요",
        "textract_select_hint", "클릭/드래그=단어 · Shift=범위 · Ctrl=토글",
        "textract_n_selected", "{0}줄 선택",
        "textract_n_words_selected", "{0}단어 선택",
        "textract_fail", "OCR 실패",
        "textract_fail_hint", "Windows OCR 언어팩을 설치한 뒤 다시 시도하세요(설정 → 시간 및 언어 → 언어). Esc로 닫습니다.",
        "textract_copy_selected", "선택 복사",
        "textract_close", "닫기",
        "textract_working", "글자 읽는 중… (Esc 취소)",
        "textract_words", "단어",
        "textract_all_selected", "전체 선택됨",
        "textract_mask", "개인정보 가림",
        "textract_mask_blur", "이미지에서 가림",
        "textract_mask_copied", "가린 텍스트 복사됨",
        "textract_mask_blurred", "개인정보 영역 흐림 처리",
        "textract_mask_none", "전화·이메일 없음",
        "tray_file_ocr", "이미지 파일 OCR…",
        "main_file_ocr", "파일 OCR",
        "url_empty", "URL을 먼저 입력하세요 (예: https://example.com)",
        "session_to_markup", "표시·저장",
        "session_to_extract", "텍스트 추출",
        "session_one_screen", "화면 하나 · Tab=표시↔추출",

        "options_title", "옵션",
        "tab_general", "일반",
        "tab_hotkeys", "단축키",
        "tab_formats", "형식",
        "tab_advanced", "고급",
        "btn_ok", "확인",
        "btn_cancel", "취소",
        "btn_apply", "적용",
        "btn_close", "닫기",
        "btn_browse", "찾아보기...",
        "open_downloads", "다운로드 폴더",
        "open_history", "원본 기록 폴더",
        "company_home", "몬스타주식회사 홈페이지",
        "help_title", "도움말",
        "help_quick_title", "캡처하고 표시하고 바로 저장하세요",
        "help_body",
          "화면 하나 (두 번째 창 없음)\r\n\r\n" +
          "1. 캡처 모드\r\n" +
          "   A 표시·저장  {0}  — 도구·저장·복사\r\n" +
          "   B 텍스트 추출 {3}  — 보라 박스·텍스트 복사\r\n" +
          "   C 전체 화면  {1}\r\n" +
          "   창 캡처     {2}\r\n" +
          "   같은 세션에서 Tab 으로 A↔B 전환\r\n\r\n" +
          "2. 표시·저장\r\n" +
          "   P 펜 · H 형광 · A 화살 · R 사각 · T 글자 · N 번호 · B 흐림\r\n" +
          "   Ctrl+Z 취소 · Ctrl+O 추출 모드 · Esc 닫기\r\n\r\n" +
          "3. 텍스트 추출\r\n" +
          "   영역 드래그 → 단어 박스 → 클릭/드래그 · Shift 범위 · Ctrl 토글\r\n" +
          "   Ctrl+A 전체 · Ctrl+C 복사 · Ctrl+S 저장 · 우클릭 메뉴\r\n" +
          "   개인정보 가림 · 트레이 파일 OCR · Esc OCR 취소\r\n\r\n" +
          "4. 완료\r\n" +
          "   Ctrl+C 이미지 · Ctrl+S 저장 · Ctrl+Shift+S 다른 이름\r\n\r\n" +
          "기타\r\n" +
          "   URL 텍스트  {4}\r\n\r\n" +
          "파일\r\n" +
          "   내 폴더: {5}\r\n" +
          "   원본: {6}\r\n\r\n" +
          "단축키는 옵션 → 단축키. Win+Shift+S/T/R 은 Windows 유지.\r\n\r\n{7}",
        "lang", "언어:",
        "run_startup", "Windows 시작 시 CaptureToText 실행",
        "open_editor", "캡처 후 편집기 열기 (무거움 · 기본 끔)",
        "use_prtsc", "PrintScreen = 영역 캡처",
        "ctrl_prtsc_full", "Shift+PrintScreen = 전체 화면 캡처",
        "auto_ocr", "캡처 후 자동 OCR (기본 끔)",
        "auto_copy_text", "인식된 텍스트를 클립보드에 복사",
        "open_notepad_after_ocr", "OCR 후 Windows 메모장도 열기 (선택)",
        "editor_notepad_title", "OCR 텍스트 패드",
        "editor_notepad_save", "텍스트 저장",
        "editor_notepad_save_as", "텍스트 다른 이름 저장…",
        "editor_notepad_copy", "텍스트 복사",
        "editor_notepad_win", "Windows 메모장…",
        "editor_notepad_saved", "텍스트 저장됨: {0}",
        "editor_notepad_hint", "OCR 텍스트를 여기서 편집·저장합니다. Windows 메모장은 옵션(선택).",
        "auto_copy_image", "캡처 후 이미지를 클립보드에 복사",
        "topmost_editor", "편집기를 항상 위에 표시",
        "save_folder", "내 저장 폴더:",
        "main_save_folder", "내 폴더",
        "main_save_folder_tip", "Ctrl+S 저장 위치를 변경하거나 폴더를 엽니다",
        "tray_open_save_folder", "내 저장 폴더 열기",
        "tray_change_save_folder", "저장 폴더 변경",
        "save_folder_dialog_title", "저장 폴더 지정",
        "save_folder_changed", "저장 폴더:",
        "save_folder_copy_path", "경로 복사",
        "save_folder_path_copied", "경로 복사됨:",
        "tip_save_as_short", "Shift+클릭 / 우클릭 = 다른 이름 저장",
        "image_format", "이미지 형식:",
        "jpg_quality", "JPEG 품질:",
        "show_balloon", "트레이 알림 표시",
        "options_section_ocr", "텍스트 추출 · OCR",
        "hotkey_section_ls", "캡처",
        "hotkey_section_ctt", "CaptureToText",
        "hotkey_section_tools", "GIF · 공유 · 상품",
        "hotkey_region", "영역 캡처",
        "hotkey_full", "전체 화면 캡처",
        "hotkey_window", "활성 창 캡처",
        "hotkey_ocr", "텍스트 추출 (OCR)",
        "hotkey_url", "URL 텍스트",
        "hotkey_gif", "짧은 GIF (영역)",
        "hotkey_share", "빠른 공유 9:16",
        "hotkey_product", "상품 페이지 연동",
        "hotkey_note", "CTT 실행 중에는 설정한 단축키가 전역 우선(라이트샷과 동일). 크롬 단축키와 같아도 CTT가 먼저 받습니다. 칸을 클릭한 뒤 원하는 키를 누르세요. Esc 취소 · Delete 해제. 차단: Win · Alt+Tab · Alt+F4 · Alt+Shift · Alt+PrtSc.",
        "hotkey_press", "새 단축키를 누르세요. Esc 취소 · Delete 해제.",
        "hotkey_clear", "해제",
        "hotkey_reset", "기본값 복원",
        "hotkey_invalid", "권장: PrintScreen / Shift+PrintScreen. Win·Alt+PrintScreen 은 Windows 전용입니다.",
        "hotkey_invalid_named", "{0} 단축키가 올바르지 않습니다.",
        "hotkey_duplicate", "{0}와 {1}에 {2}가 중복되었습니다. 서로 다른 단축키를 지정하세요.",
        "hotkey_prtsc_conflict", "일반 설정에서 PrintScreen 영역 캡처가 이미 켜져 있습니다.",
        "hotkey_ctrl_prtsc_conflict", "전체 화면 단축키가 다른 바인딩과 충돌합니다.",
        "hotkey_reject_altshift", "Alt+Shift 는 Windows 입력 언어 전환과 충돌합니다. Ctrl+F12 또는 Shift+F12를 쓰세요.",
        "fmt_png", "PNG (권장)",
        "fmt_jpg", "JPEG",
        "adv_upload", "업로드 사용 (기본 끔)",
        "tab_share", "공유",
        "upload_name", "업로드 이름",
        "upload_path", "업로드 URL",
        "upload_hint", "기본 끔. 제3자 호스트(예: catbox.moe)에 공개 URL로 올라갑니다. 최초 업로드 시 동의. 대체 호스트 자동 전환 없음.",
        "upload_disabled", "업로드가 꺼져 있습니다. 옵션 → 고급에서 켜 주세요.",
        "upload_consent_title", "제3자 업로드 동의",
        "upload_consent_body",
          "설정에 지정된 제3자 호스트(기본: catbox.moe)로 스크린샷을 업로드합니다.\n\n" +
          "이미지가 공개·영구 URL이 될 수 있습니다. 기밀·개인정보가 있는 화면은 올리지 마세요.\n\n" +
          "OCR은 PC 로컬에서만 처리됩니다.\n\n계속하고 업로드를 허용할까요?",
        "upload_consent_denied", "동의가 없어 업로드를 취소했습니다.",
        "upload_endpoint_blocked", "안전을 위해 이 업로드 주소는 차단됩니다(자동 대체 호스트 없음).",
        "lang_support_note", "UI 완전 지원: 영어·한국어. 그 외 언어는 부분 번역(미번역 키는 영어).",
        "upload_as_jpeg", "JPEG로 업로드",
        "upload_jpeg_quality", "JPEG 품질 (업로드):",
        "tab_proxy", "프록시",
        "proxy_none", "프록시 없음 (직접 연결)",
        "proxy_system", "시스템 프록시 설정 사용",
        "proxy_manual", "수동 프록시 설정",
        "proxy_host", "HTTP(S) 프록시:",
        "proxy_port", "포트:",
        "proxy_hint", "업로드·역이미지 검색에 적용됩니다 (없음 / 시스템 / 수동).",
        "win_snip", "Windows 캡처 (Win+Shift+S)",
        "win_snip_hint", "Windows 캡처 도구(Win+Shift+S)도 열 수 있습니다.",
        "tray_win_snip", "Windows 화면 캡처…",
        "sns_use", "사용",
        "sns_name", "이름",
        "sns_path", "경로 / URL / 앱",
        "sns_hint", "순서 1번=카카오톡. 사용할 항목을 켜고 경로를 지정하세요.",
        "btn_open_folder", "열기",
        "save_folder_hint", "경로를 직접 입력하거나 찾아보기로 지정하세요. 찾아보기 시 즉시 적용됩니다. 캡처·원본(originals)·OCR이 이 폴더에 저장됩니다. Ctrl+S=여기, 다른 이름 저장=경로 선택.",
        "adv_extra", "추가: OCR(Ctrl+O), 번호(N), 흐림(B), 창 캡처, 원본 기록.",

        "tip_pen", "펜 (P)",
        "tip_line", "선 (L)",
        "tip_arrow", "화살표 (A)",
        "tip_rect", "사각형 (R)",
        "tip_marker", "마커 (H)",
        "tip_text", "글자 (T)",
        "tip_color", "색상",
        "tip_thickness", "선 굵기",
        "tip_reset_draw", "그리기 지우기",
        "editor_reset_done", "  그리기를 지웠습니다",
        "tip_product_clarity", "상품 또렷하게",
        "editor_product_clarity_done", "  상품 또렷 {0}/3",
        "editor_product_clarity_off", "  상품 또렷 끔",
        "editor_product_clarity_fail", "  상품 또렷 실패",
        "tip_undo", "실행 취소 (Ctrl+Z)",
        "tip_upload", "업로드",
        "tip_share", "공유",
        "tip_google", "Google Lens",
        "tip_print", "인쇄",
        "tip_copy", "복사 (Ctrl+C)",
        "tip_save", "저장 (Ctrl+S)",
        "tip_save_as", "다른 이름으로 저장 (Ctrl+Shift+S)",
        "tip_close", "닫기 (Esc)",
        "share_empty", "옵션 → 공유에서 SNS 경로를 설정하세요.",
        "custom1", "사용자 1",
        "custom2", "사용자 2",
        "folder_browse_title", "스크린샷 저장 폴더 선택",
        "share_app_title", "공유 앱 선택",
        "folder_create_fail", "저장 폴더를 만들 수 없습니다:",
        "adv_google", "Google 역이미지 검색 사용",
        "adv_url_bar", "메인 창에 URL 텍스트 바 표시",
        "adv_history", "편집 전 캡처 원본을 기록 폴더에 보관",

        "main_region", "영역 캡처",
        "main_full", "전체 캡처 (모니터 선택)…",
        "main_window", "창",
        "main_ocr", "OCR",
        "main_textract", "텍스트 추출",
        "main_edit_text", "메모장",
        "main_options", "옵션",
        "main_history", "원본 기록",
        "main_log", "로그",
        "main_log_empty", "준비됨.\r\n\r\n• PrintScreen — 영역 캡처\r\n• Shift+PrintScreen — 전체 화면 캡처\r\n• Shift+F12 — 텍스트 추출 (OCR)\r\n\r\n작업 로그가 여기에 표시됩니다.\r\n저장 위치는 «내 폴더»를 확인하세요.",
        "main_url", "URL",
        "main_fetch", "페이지 가져오기",
        "about_text", "CaptureToText — 캡처·표시·OCR·텍스트 편집\n\n몬스타주식회사\n\n버전 {0}\nhttps://vallevelstudio.example/",
        "status_ready", "준비됨",
        "status_saved", "설정이 저장되었습니다.",
        "status_saved_path", "저장됨:\n{0}",
        "status_notepad_opened", "텍스트를 메모장에서 열었습니다.",
        "status_capture_busy", "이미 캡처 또는 편집기가 실행 중입니다.",
        "tray_force_unlock", "캡처 잠금 해제 (안 될 때)",
        "tray_force_unlock_done", "캡처 잠금을 풀었습니다. 단축키를 다시 눌러 보세요.",
        "editor_title", "편집기",
        "editor_window_title", "CaptureToText 편집기  v{0}",
        "editor_status_hint", "  오른쪽에서 도구 선택  ·  Ctrl+C 복사  ·  Ctrl+S 저장  ·  F1 도움말",
        "editor_ocr_placeholder", "「텍스트 추출」을 누르면 결과가 이 창에 나타납니다.\r\n복사·저장은 위 툴바에서.",
        "editor_ocr_label", "  OCR / 메모",
        "editor_textract_btn", "텍스트 추출",
        "editor_textract_menu", "텍스트 추출 (OCR)…",
        "editor_ocr_running", "(OCR 실행 중… 잠시만 기다려 주세요)",
        "editor_textract_done_hint", "이 창에서 편집 · 복사/저장",
        "ocr_window_title", "CaptureToText OCR  v{0}",
        "ocr_window_hint", "여기서 추출·복사·저장. 오버레이 Tab = 단어 상자",
        "ocr_window_opened", "OCR 창을 열었습니다",
        "editor_more_tools", "도구·색상 더보기",
        "editor_save", "저장  Ctrl+S",
        "editor_copy", "복사  Ctrl+C",
        "editor_ocr", "OCR",
        "editor_help", "도움말",
        "editor_more", "더보기 ···",
        "editor_save_as", "다른 이름으로 저장…  Ctrl+Shift+S",
        "editor_print", "인쇄",
        "editor_google", "Google 이미지 검색",
        "editor_upload", "업로드",
        "editor_share_link", "공유 링크",
        "editor_close", "닫기  Esc",
        "editor_line", "선",
        "editor_oval", "원",
        "editor_color_pick", "색상 추출",
        "editor_thickness", "선 {0}px",
        "editor_color", "색상  {0}",
        "editor_saved", "  저장 완료  {0}",
        "editor_save_fail", "  저장 실패 — 다른 위치를 선택하세요: {0}",
        "editor_nothing_undo", "취소할 작업이 없습니다",
        "editor_undo", "실행 취소",
        "editor_picked", "선택됨 {0}",
        "editor_number", "번호 {0} (다음 {1})",
        "editor_text_title", "글자",
        "text_size_normal", "기본",
        "text_size_large", "크게",
        "text_size_xlarge", "더크게",
        "editor_blur_done", "흐림 적용됨",
        "editor_copied", "이미지를 클립보드에 복사했습니다",
        "editor_upload_name_default", "기본 업로드",
        "tip_number", "번호 (N)",
        "tip_blur", "흐림 (B)",
        "tip_more", "도구 더보기",
        "tip_light_shadow", "상품 또렷하게",
        "tip_product_photo", "상품 또렷하게",
        "group_ocr", "OCR / 편집기",
        "group_record", "녹화",
        "group_media", "GIF / 영상",
        "group_product", "상품 페이지",
        "group_share", "공유",
        "group_folder", "폴더",
        "group_system", "시스템",
        "action_more", "더보기",
        "capture_drag_hint", "드래그해서 영역 · Esc 취소",
        "gif_done_title", "GIF 저장됨",
        "gif_done_copy", "경로 복사",
        "group_ocr_copy", "OCR 텍스트 복사",
        "textract_side_working", "작업 텍스트 저장됨 (메모장 안 염)",
        "textract_side_no_notepad", "Windows 메모장 미실행",

        "editor_light_l1", "빛·음영 1단계 — 약  (Ctrl+1)",
        "editor_light_l2", "빛·음영 2단계 — 중  (Ctrl+2)",
        "editor_light_l3", "빛·음영 3단계 — 강  (Ctrl+3)",
        "editor_light_done", "빛·음영 {0}단계 적용됨 (Ctrl+Z 취소)",
        "editor_light_fail", "빛·음영 보정 실패",
        "editor_trim_margins", "여백 자동 크롭  (Ctrl+Shift+T)",
        "editor_trim_done", "여백을 잘랐습니다",
        "editor_trim_none", "자를 여백이 없습니다",
        "editor_trim_fail", "여백 크롭 실패",
        "editor_whiten_bg", "흰 배경 정리  (Ctrl+Shift+W)",
        "editor_whiten_done", "배경을 하얗게 정리했습니다",
        "editor_whiten_fail", "흰 배경 정리 실패",
        "editor_product_pack", "상품팩: 여백+흰배경+빛1  (Ctrl+0)",
        "editor_product_pack_done", "상품팩 적용 (여백 · 흰배경 · 빛 1단계)",
        "editor_product_pack_fail", "상품팩 적용 실패"
      );
    }

    /// <summary>
    /// Partial Japanese table covering tray items, the options dialog tabs and buttons, and a few
    /// option labels. Any other key, such as app_title or main_region, is served in English by T.
    /// </summary>
    private static Dictionary<string, string> Ja() {
      // Keys must be spelled exactly as in En. A misspelled key is stored but never read, since T
      // looks up only the caller's key.
      return D(
        "tray_make_screenshot", "スクリーンショットを撮る",
        "tray_options", "オプション...",
        "tray_about", "バージョン情報",
        "tray_exit", "終了",
        "options_title", "オプション",
        "tab_general", "一般",
        "tab_hotkeys", "ホットキー",
        "tab_formats", "形式",
        "tab_advanced", "詳細",
        "btn_ok", "OK",
        "btn_cancel", "キャンセル",
        "btn_apply", "適用",
        "lang", "言語:",
        "run_startup", "Windowsの起動時に実行",
        "open_editor", "撮影後にエディタを開く",
        "use_prtsc", "PrintScreenで範囲を撮影",
        "auto_ocr", "撮影後に自動OCR",
        "save_folder", "保存フォルダ:",
        "image_format", "画像形式:",
        "main_options", "オプション",
        "status_saved", "設定を保存しました。"
      );
    }

    /// <summary>
    /// Simplified Chinese table. SetLanguage sends zh, zh-CN and any other zh code without hant, TW
    /// or HK here.
    /// </summary>
    private static Dictionary<string, string> ZhHans() {
      // Same key set as the Japanese table, so the same screens fall back to English.
      return D(
        "tray_make_screenshot", "截取屏幕",
        "tray_options", "选项...",
        "tray_about", "关于",
        "tray_exit", "退出",
        "options_title", "选项",
        "tab_general", "常规",
        "tab_hotkeys", "热键",
        "tab_formats", "格式",
        "tab_advanced", "高级",
        "btn_ok", "确定",
        "btn_cancel", "取消",
        "btn_apply", "应用",
        "lang", "语言:",
        "run_startup", "Windows 启动时运行",
        "open_editor", "截图后打开编辑器",
        "use_prtsc", "使用 PrintScreen 截取区域",
        "auto_ocr", "截图后自动 OCR",
        "save_folder", "默认保存文件夹:",
        "image_format", "图片格式:",
        "main_options", "选项",
        "status_saved", "设置已保存。"
      );
    }

    /// <summary>
    /// Traditional Chinese table, selected for zh-Hant and for zh codes containing hant, TW or HK.
    /// </summary>
    private static Dictionary<string, string> ZhHant() {
      // Same keys as the simplified table, so both Chinese variants fall back to English for the
      // same keys.
      return D(
        "tray_make_screenshot", "擷取螢幕",
        "tray_options", "選項...",
        "tray_about", "關於",
        "tray_exit", "結束",
        "options_title", "選項",
        "tab_general", "一般",
        "tab_hotkeys", "快速鍵",
        "tab_formats", "格式",
        "tab_advanced", "進階",
        "btn_ok", "確定",
        "btn_cancel", "取消",
        "btn_apply", "套用",
        "lang", "語言:",
        "run_startup", "Windows 啟動時執行",
        "open_editor", "截圖後開啟編輯器",
        "use_prtsc", "使用 PrintScreen 擷取區域",
        "auto_ocr", "截圖後自動 OCR",
        "save_folder", "預設儲存資料夾:",
        "image_format", "圖片格式:",
        "main_options", "選項",
        "status_saved", "設定已儲存。"
      );
    }

    /// <summary>
    /// Spanish table with the same keys as the Chinese tables except main_options, which therefore
    /// shows in English.
    /// </summary>
    private static Dictionary<string, string> Es() {
      // Dialog keys missing here, such as btn_close or btn_browse, come from the English table.
      return D(
        "tray_make_screenshot", "Hacer una captura",
        "tray_options", "Opciones...",
        "tray_about", "Acerca de",
        "tray_exit", "Salir",
        "options_title", "Opciones",
        "tab_general", "General",
        "tab_hotkeys", "Teclas rápidas",
        "tab_formats", "Formatos",
        "tab_advanced", "Avanzado",
        "btn_ok", "Aceptar",
        "btn_cancel", "Cancelar",
        "btn_apply", "Aplicar",
        "lang", "Idioma:",
        "run_startup", "Ejecutar al iniciar Windows",
        "open_editor", "Abrir editor tras capturar",
        "use_prtsc", "Usar PrintScreen para capturar área",
        "auto_ocr", "OCR automático tras capturar",
        "save_folder", "Carpeta de guardado:",
        "image_format", "Formato de imagen:",
        "status_saved", "Ajustes guardados."
      );
    }

    /// <summary>
    /// German table with the same keys as Spanish. SetFromCulture reaches it from any de culture,
    /// such as de-AT, through the two-letter branch.
    /// </summary>
    private static Dictionary<string, string> De() {
      // Values contain no placeholders, so T returns them as plain text.
      return D(
        "tray_make_screenshot", "Screenshot erstellen",
        "tray_options", "Optionen...",
        "tray_about", "Info",
        "tray_exit", "Beenden",
        "options_title", "Optionen",
        "tab_general", "Allgemein",
        "tab_hotkeys", "Tastenkürzel",
        "tab_formats", "Formate",
        "tab_advanced", "Erweitert",
        "btn_ok", "OK",
        "btn_cancel", "Abbrechen",
        "btn_apply", "Übernehmen",
        "lang", "Sprache:",
        "run_startup", "Mit Windows starten",
        "open_editor", "Editor nach Aufnahme öffnen",
        "use_prtsc", "PrintScreen für Bereichsaufnahme",
        "auto_ocr", "Automatische OCR nach Aufnahme",
        "save_folder", "Standard-Ordner:",
        "image_format", "Bildformat:",
        "status_saved", "Einstellungen gespeichert."
      );
    }

    /// <summary>
    /// French table with the same keys as Spanish. T returns values unchanged, including the space
    /// before each colon.
    /// </summary>
    private static Dictionary<string, string> Fr() {
      // Keys absent here, such as main_options, fall back to English.
      return D(
        "tray_make_screenshot", "Faire une capture",
        "tray_options", "Options...",
        "tray_about", "À propos",
        "tray_exit", "Quitter",
        "options_title", "Options",
        "tab_general", "Général",
        "tab_hotkeys", "Raccourcis",
        "tab_formats", "Formats",
        "tab_advanced", "Avancé",
        "btn_ok", "OK",
        "btn_cancel", "Annuler",
        "btn_apply", "Appliquer",
        "lang", "Langue :",
        "run_startup", "Lancer avec Windows",
        "open_editor", "Ouvrir l'éditeur après capture",
        "use_prtsc", "Utiliser PrintScreen pour la zone",
        "auto_ocr", "OCR automatique après capture",
        "save_folder", "Dossier d'enregistrement :",
        "image_format", "Format d'image :",
        "status_saved", "Paramètres enregistrés."
      );
    }

    /// <summary>
    /// Portuguese table, reached from both pt-BR and pt-PT because SetFromCulture keeps only the
    /// first two letters.
    /// </summary>
    private static Dictionary<string, string> Pt() {
      // Same keys as Spanish; anything else is served in English.
      return D(
        "tray_make_screenshot", "Fazer captura",
        "tray_options", "Opções...",
        "tray_about", "Sobre",
        "tray_exit", "Sair",
        "options_title", "Opções",
        "tab_general", "Geral",
        "tab_hotkeys", "Atalhos",
        "tab_formats", "Formatos",
        "tab_advanced", "Avançado",
        "btn_ok", "OK",
        "btn_cancel", "Cancelar",
        "btn_apply", "Aplicar",
        "lang", "Idioma:",
        "run_startup", "Executar com o Windows",
        "open_editor", "Abrir editor após capturar",
        "use_prtsc", "Usar PrintScreen para área",
        "auto_ocr", "OCR automático após capturar",
        "save_folder", "Pasta de salvamento:",
        "image_format", "Formato da imagem:",
        "status_saved", "Configurações salvas."
      );
    }

    /// <summary>
    /// Russian table with the same keys as Spanish.
    /// </summary>
    private static Dictionary<string, string> Ru() {
      // ru-RU and other ru cultures reach this table through the two-letter branch of
      // SetFromCulture.
      return D(
        "tray_make_screenshot", "Сделать снимок",
        "tray_options", "Параметры...",
        "tray_about", "О программе",
        "tray_exit", "Выход",
        "options_title", "Параметры",
        "tab_general", "Общие",
        "tab_hotkeys", "Горячие клавиши",
        "tab_formats", "Форматы",
        "tab_advanced", "Дополнительно",
        "btn_ok", "OK",
        "btn_cancel", "Отмена",
        "btn_apply", "Применить",
        "lang", "Язык:",
        "run_startup", "Запускать с Windows",
        "open_editor", "Открывать редактор после снимка",
        "use_prtsc", "PrintScreen — захват области",
        "auto_ocr", "Авто OCR после снимка",
        "save_folder", "Папка сохранения:",
        "image_format", "Формат изображения:",
        "status_saved", "Настройки сохранены."
      );
    }

    /// <summary>
    /// Vietnamese table. Besides the tray and tab labels it has only btn_ok, btn_cancel, lang,
    /// run_startup, open_editor and status_saved. So btn_apply and the format and save-folder
    /// labels show in English.
    /// </summary>
    private static Dictionary<string, string> Vi() {
      // A dialog built from these keys mixes Vietnamese and English wherever a key is missing.
      return D(
        "tray_make_screenshot", "Chụp màn hình",
        "tray_options", "Tùy chọn...",
        "tray_about", "Giới thiệu",
        "tray_exit", "Thoát",
        "options_title", "Tùy chọn",
        "tab_general", "Chung",
        "tab_hotkeys", "Phím tắt",
        "tab_formats", "Định dạng",
        "tab_advanced", "Nâng cao",
        "btn_ok", "OK",
        "btn_cancel", "Hủy",
        "lang", "Ngôn ngữ:",
        "run_startup", "Chạy khi Windows khởi động",
        "open_editor", "Mở trình chỉnh sửa sau khi chụp",
        "status_saved", "Đã lưu cài đặt."
      );
    }

    /// <summary>
    /// Thai table, the smallest set: tray items, the options title, the General and Hotkeys tabs,
    /// OK, Cancel, the language label and the saved message. tab_formats and tab_advanced come from
    /// English, so the options tabs mix the two languages.
    /// </summary>
    private static Dictionary<string, string> Th() {
      // Adding a key here only requires the same spelling as in En; no other table changes.
      return D(
        "tray_make_screenshot", "ถ่ายภาพหน้าจอ",
        "tray_options", "ตัวเลือก...",
        "tray_about", "เกี่ยวกับ",
        "tray_exit", "ออก",
        "options_title", "ตัวเลือก",
        "tab_general", "ทั่วไป",
        "tab_hotkeys", "คีย์ลัด",
        "btn_ok", "ตกลง",
        "btn_cancel", "ยกเลิก",
        "lang", "ภาษา:",
        "status_saved", "บันทึกการตั้งค่าแล้ว"
      );
    }

    /// <summary>
    /// Indonesian table with the same keys as Thai. Cultures such as id-ID reach it through the
    /// two-letter branch of SetFromCulture.
    /// </summary>
    private static Dictionary<string, string> Id() {
      // Keys missing here return their English text.
      return D(
        "tray_make_screenshot", "Buat tangkapan layar",
        "tray_options", "Opsi...",
        "tray_about", "Tentang",
        "tray_exit", "Keluar",
        "options_title", "Opsi",
        "tab_general", "Umum",
        "tab_hotkeys", "Pintasan",
        "btn_ok", "OK",
        "btn_cancel", "Batal",
        "lang", "Bahasa:",
        "status_saved", "Pengaturan disimpan."
      );
    }

    /// <summary>
    /// Turkish table with the same keys as Thai. SetLanguage matches codes with ordinal
    /// comparisons, so Turkish casing rules do not affect the match.
    /// </summary>
    private static Dictionary<string, string> Tr() {
      // Keys missing here fall back to English.
      return D(
        "tray_make_screenshot", "Ekran görüntüsü al",
        "tray_options", "Seçenekler...",
        "tray_about", "Hakkında",
        "tray_exit", "Çıkış",
        "options_title", "Seçenekler",
        "tab_general", "Genel",
        "tab_hotkeys", "Kısayollar",
        "btn_ok", "Tamam",
        "btn_cancel", "İptal",
        "lang", "Dil:",
        "status_saved", "Ayarlar kaydedildi."
      );
    }

    /// <summary>
    /// Italian table with the same keys as Thai; it-IT and it-CH both resolve to it.
    /// </summary>
    private static Dictionary<string, string> It() {
      // Untranslated keys are served in English by T.
      return D(
        "tray_make_screenshot", "Fai uno screenshot",
        "tray_options", "Opzioni...",
        "tray_about", "Informazioni",
        "tray_exit", "Esci",
        "options_title", "Opzioni",
        "tab_general", "Generale",
        "tab_hotkeys", "Tasti rapidi",
        "btn_ok", "OK",
        "btn_cancel", "Annulla",
        "lang", "Lingua:",
        "status_saved", "Impostazioni salvate."
      );
    }

    /// <summary>
    /// Polish table with the same keys as Thai. The static constructor adds it last, and insertion
    /// order does not affect lookup.
    /// </summary>
    private static Dictionary<string, string> Pl() {
      // Keys missing here fall back to English, then to the key itself.
      return D(
        "tray_make_screenshot", "Zrób zrzut ekranu",
        "tray_options", "Opcje...",
        "tray_about", "O programie",
        "tray_exit", "Zakończ",
        "options_title", "Opcje",
        "tab_general", "Ogólne",
        "tab_hotkeys", "Skróty",
        "btn_ok", "OK",
        "btn_cancel", "Anuluj",
        "lang", "Język:",
        "status_saved", "Ustawienia zapisane."
      );
    }
  }
}
