/*
 * Holds one configured send target and converts it to and from a single text line of the form
 * enabled|name|path. The Id is not part of the line; the caller passes it back in when
 * deserializing.
 */
using System;
using System.Text;

namespace CaptureToText
{
    // SNS送信先の設定モデル。各ターゲット毎に
    // enabled / name / path を "|" 区切りの1行で永続化する。
    internal sealed class SnsTarget
    {
        public string Id;
        public string Name;
        public string Path;     // empty = unconfigured
        public bool Enabled;

        public SnsTarget() { }
        public SnsTarget(string id, string name, string path, bool enabled)
        {
            Id = id; Name = name; Path = path; Enabled = enabled;
        }

        public string Serialize()
        {
            // Example: enabled, name "a|b", path "C:\x" gives "1|a\pb|C:\\x".
            return (Enabled ? "1" : "0") + "|" + Esc(Name) + "|" + Esc(Path);
        }

        public static SnsTarget Deserialize(string id, string raw)
        {
            // Defaults cover an empty line: the name falls back to the id, the path is empty and
            // the target is disabled.
            SnsTarget t = new SnsTarget { Id = id, Name = id, Path = "", Enabled = false };
            if (string.IsNullOrEmpty(raw)) return t;
            // At most three parts are split off; escaping means a stored name or path holds no raw
            // separator.
            string[] parts = raw.Split(new char[] { '|' }, 3);
            if (parts.Length >= 1) t.Enabled = parts[0] == "1";
            if (parts.Length >= 2) t.Name = Unesc(parts[1]);
            if (parts.Length >= 3) t.Path = Unesc(parts[2]);
            return t;
        }

        private static string Esc(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled before the separator is turned into \p, so an original "\p"
            // in the text is read back as "\p", not as a separator; line breaks are removed so the
            // value stays on one line and do not return on reading.
            return s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "").Replace("\n", " ");
        }

        private static string Unesc(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // Only \p and \\ are escape pairs; any other backslash, including one at the very
                // end, is copied as it stands.
                if (s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == 'p' || s[i + 1] == '\\'))
                {
                    sb.Append(s[i + 1] == 'p' ? '|' : '\\');
                    i++;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
