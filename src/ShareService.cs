using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CaptureToText
{
    internal static class ShareService
    {
        /// <summary>Fills an SnsTarget.Path template ({url} URL-encoded, {file}) and launches it.</summary>
        public static void LaunchSns(string template, string url, string file)
        {
            if (string.IsNullOrWhiteSpace(template)) throw new InvalidOperationException(I18n.T("share_empty"));
            string filled = Regex.Replace(template.Trim(), Regex.Escape("{url}"), Uri.EscapeDataString(url ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            // The file path goes in without any encoding; only "$" is doubled.
            filled = Regex.Replace(filled, Regex.Escape("{file}"), (file ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            // A filled template that is a web address goes to the shell or browser. It is not
            // split into a program and its arguments.
            if (filled.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filled.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                OpenShell(filled);
                return;
            }
            string program, arguments;
            // A quoted program path may contain spaces, and the first closing quote ends it. For
            // example, "\"C:\\Tools\\x.exe\" -f {file}" gives the program C:\Tools\x.exe and the
            // arguments "-f …".
            if (filled.StartsWith("\""))
            {
                int end = filled.IndexOf('"', 1);
                if (end < 0) end = filled.Length;
                program = filled.Substring(1, end - 1);
                // With no closing quote, end equals the length. This check then gives empty
                // arguments, where Substring(end + 1) would throw.
                arguments = end + 1 < filled.Length ? filled.Substring(end + 1).Trim() : "";
            }
            else
            {
                // Unquoted, the program ends at the first space, so its path cannot contain
                // spaces.
                int sp = filled.IndexOf(' ');
                program = sp < 0 ? filled : filled.Substring(0, sp);
                arguments = sp < 0 ? "" : filled.Substring(sp + 1).Trim();
            }
            Program.Log("sns launch: " + program + " " + arguments);
            // Without shell execute, the program must be an executable, not a document or a URL.
            Process.Start(new ProcessStartInfo { FileName = program, Arguments = arguments, UseShellExecute = false });
        }

        /// <summary>Opens a web address or folder with the shell; where the shell cannot (Mono), through xdg-open.</summary>
        public static void OpenShell(string target)
        {
            try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
            catch (Exception ex)
            {
                Program.Log("shell open: " + ex.Message + " → xdg-open");
                // Quoted so that a path or address with spaces reaches xdg-open as a single
                // argument.
                Process.Start(new ProcessStartInfo { FileName = "xdg-open", Arguments = "\"" + target + "\"", UseShellExecute = false });
            }
        }

        /// <summary>Posts the image to AppSettings.UploadEndpoint (catbox form: reqtype=fileupload, fileToUpload) and returns the URL it answers.</summary>
        public static string Upload(Bitmap bmp)
        {
            if (bmp == null) throw new ArgumentNullException("bmp");
            // The consent dialog is reached only when upload is enabled, so a disabled upload
            // never shows it.
            if (!AppSettings.EnableUpload) throw new InvalidOperationException(I18n.T("upload_disabled"));
            if (!EnsureUploadConsent()) throw new InvalidOperationException(I18n.T("upload_consent_denied"));
            bool jpeg = AppSettings.UploadAsJpeg;
            byte[] bytes = Encode(bmp, jpeg);
            // The waits below are synchronous, so the caller is blocked for up to this 60 s
            // timeout.
            using (HttpClient client = new HttpClient(CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) })
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            {
                form.Add(new StringContent("fileupload"), "reqtype");
                ByteArrayContent file = new ByteArrayContent(bytes);
                file.Headers.ContentType = new MediaTypeHeaderValue(jpeg ? "image/jpeg" : "image/png");
                form.Add(file, "fileToUpload", "capture" + (jpeg ? ".jpg" : ".png"));
                string answer;
                HttpStatusCode status;
                try
                {
                    using (HttpResponseMessage r = client.PostAsync(AppSettings.UploadEndpoint, form).GetAwaiter().GetResult())
                    {
                        status = r.StatusCode;
                        answer = (r.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? "").Trim();
                    }
                }
                catch (Exception ex)
                {
                    // Network and timeout failures are rethrown with the host name and the
                    // innermost reason.
                    throw new InvalidOperationException(AppSettings.UploadName + ": " + Reason(ex), ex);
                }
                // A 2xx answer whose body is not a URL counts as a failure, and that body becomes
                // the message.
                if ((int)status >= 300 || !answer.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(AppSettings.UploadName + ": " + (int)status + " " + answer);
                Program.Log("upload " + bytes.Length + " bytes -> " + answer);
                return answer;
            }
        }

        private static byte[] Encode(Bitmap bmp, bool jpeg)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (!jpeg) bmp.Save(ms, ImageFormat.Png);
                else
                {
                    // First throws if no JPEG encoder is installed.
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters ep = new EncoderParameters(1))
                    using (Bitmap flat = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
                    {
                        // JPEG stores no alpha, so the image is drawn onto white 24-bit pixels
                        // first. Transparent areas therefore come out white.
                        using (Graphics g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height); }
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, AppSettings.JpgQuality);
                        flat.Save(ms, codec, ep);
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>The innermost message of a failed request (connection refused, proxy, DNS…).</summary>
        private static string Reason(Exception ex)
        {
            while (ex.InnerException != null && !(ex is WebException)) ex = ex.InnerException;
            return ex.Message;
        }

        /// <summary>The proxy ProxyMode says: none = direct, manual = ProxyHost:ProxyPort, else the system proxy.</summary>
        internal static HttpClientHandler CreateHandler()
        {
            HttpClientHandler h = new HttpClientHandler();
            // A null mode means the system proxy, and the comparison ignores case. "manual" with a
            // blank host also falls through to the system proxy.
            string mode = (AppSettings.ProxyMode ?? "system").ToLowerInvariant();
            if (mode == "none") h.UseProxy = false;
            else if (mode == "manual" && !string.IsNullOrWhiteSpace(AppSettings.ProxyHost))
            {
                h.UseProxy = true;
                h.Proxy = new WebProxy(AppSettings.ProxyHost.Trim(), AppSettings.ProxyPort);
            }
            else
            {
                h.UseProxy = true;
                h.Proxy = WebRequest.GetSystemWebProxy();
            }
            return h;
        }

        /// <summary>Uploads the image to Google Lens through the configured proxy and opens the result page in the browser.</summary>
        public static void OpenGoogleLens(Bitmap bmp)
        {
            if (bmp == null) throw new ArgumentNullException("bmp");
            HttpClientHandler handler = CreateHandler();
            // Redirects are not followed, so the result page is read from the first response's
            // Location header.
            handler.AllowAutoRedirect = false;
            using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) })
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            {
                ByteArrayContent file = new ByteArrayContent(Encode(bmp, false));
                file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(file, "encoded_image", "capture.png");
                string result;
                try
                {
                    // st is the current UTC ticks, so it differs on each request.
                    using (HttpResponseMessage r = client.PostAsync(LightshotOverlayForm.GoogleLensUrl + "?ep=ccm&s=4&st=" + DateTime.UtcNow.Ticks, form).GetAwaiter().GetResult())
                    {
                        if (r.Headers.Location == null) throw new InvalidOperationException((int)r.StatusCode + " " + r.ReasonPhrase);
                        // A relative Location is resolved against GoogleLensUrl.
                        result = new Uri(new Uri(LightshotOverlayForm.GoogleLensUrl), r.Headers.Location).ToString();
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(I18n.T("tip_google") + ": " + Reason(ex), ex);
                }
                // This sits outside the try, so a failure to open the browser is not reported as a
                // Lens failure.
                OpenShell(result);
            }
        }

        /// <summary>A PrintDialog, then the image fitted inside the page margins.</summary>
        public static void Print(Bitmap bmp)
        {
            if (bmp == null) throw new ArgumentNullException("bmp");
            using (PrintDocument doc = new PrintDocument { DocumentName = "CaptureToText" })
            using (PrintDialog dlg = new PrintDialog { Document = doc, UseEXDialog = true })
            {
                // Only an image wider than tall prints landscape; a square one prints portrait.
                doc.DefaultPageSettings.Landscape = bmp.Width > bmp.Height;
                doc.PrintPage += (s, e) =>
                {
                    Rectangle m = e.MarginBounds;
                    // One factor keeps the aspect ratio and may enlarge small images. A 2000×1000
                    // image in 1000×700 margins gives k = 0.5, so it prints at 1000×500, offset
                    // 100 down to centre it.
                    double k = Math.Min(m.Width / (double)bmp.Width, m.Height / (double)bmp.Height);
                    int w = (int)(bmp.Width * k), h = (int)(bmp.Height * k);
                    e.Graphics.DrawImage(bmp, m.Left + (m.Width - w) / 2, m.Top + (m.Height - h) / 2, w, h);
                    e.HasMorePages = false;
                };
                if (dlg.ShowDialog() == DialogResult.OK) doc.Print();
            }
        }

        /// <summary>
        /// Only a Yes is saved to settings. No is the default button, and a refusal is not
        /// remembered, so the question comes back on the next upload.
        /// </summary>
        public static bool EnsureUploadConsent()
        {
            if (AppSettings.UploadConsentAccepted) return true;
            DialogResult r = MessageBox.Show(I18n.T("upload_consent_body"), I18n.T("upload_consent_title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r == DialogResult.Yes)
            {
                AppSettings.UploadConsentAccepted = true;
                AppSettings.Save();
                return true;
            }
            MessageBox.Show(I18n.T("upload_consent_denied"), I18n.T("upload_consent_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
