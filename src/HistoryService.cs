using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CaptureToText
{
    /// <summary>Untouched copies of each capture in the save folder's originals\.</summary>
    internal static class HistoryService
    {
        public static string Folder
        {
            get { return AppSettings.GetOriginalsFolder(); }
        }

        /// <summary>Writes original-&lt;time&gt;.png; null when SaveHistory is off.</summary>
        public static string SaveOriginal(Bitmap bitmap)
        {
            if (bitmap == null || !AppSettings.SaveHistory) return null;
            string path = Path.Combine(Folder, "original-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            bitmap.Save(path, ImageFormat.Png);
            return path;
        }
    }
}
