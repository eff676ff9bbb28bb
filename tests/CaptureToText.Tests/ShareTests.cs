/*
 * Tests image upload and proxy selection against a local upload host that is started on a fixed
 * port with a temporary store folder. Upload settings live in static AppSettings, so each test
 * sets what it needs and resets upload and proxy mode afterwards, because later tests see the same
 * values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace CaptureToText.Tests
{
    public class ShareTests
    {
        [Fact]
        public void UploadPostsPngOrJpegToTheHostAndReturnsAUrlServingTheSameBytes()
        {
            string store = Path.Combine(Path.GetTempPath(), "ctt-host-" + Guid.NewGuid().ToString("N"));
            // The host stores uploaded files in this folder, which lets the test compare the bytes
            // it serves with what was saved.
            HttpListener host = UploadHost.Host.Start(18765, store);
            try
            {
                AppSettings.EnableUpload = true;
                AppSettings.UploadConsentAccepted = true;
                AppSettings.ProxyMode = "none";
                AppSettings.UploadEndpoint = "http://127.0.0.1:18765/api.php";
                using (Bitmap b = new Bitmap(40, 30))
                {
                    using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SeaGreen);
                    AppSettings.UploadAsJpeg = false;
                    // With UploadAsJpeg off, the URL ends in .png and the served bytes equal the
                    // stored file; decoding them gives SeaGreen exactly, which only a lossless
                    // format keeps.
                    string png = ShareService.Upload(b);
                    Assert.EndsWith(".png", png);
                    byte[] served = new WebClient().DownloadData(png);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(store, Path.GetFileName(png))), served);
                    using (Bitmap back = new Bitmap(new MemoryStream(served)))
                        Assert.Equal(Color.SeaGreen.ToArgb(), back.GetPixel(5, 5).ToArgb());

                    AppSettings.UploadAsJpeg = true;
                    string jpg = ShareService.Upload(b);
                    Assert.EndsWith(".jpg", jpg);
                    // JPEG output is checked only by its first two bytes, the FF D8 start-of-image
                    // marker.
                    byte[] jpeg = new WebClient().DownloadData(jpg);
                    Assert.Equal(0xFF, jpeg[0]);
                    Assert.Equal(0xD8, jpeg[1]);

                    // Nothing listens on 18766, and the .invalid domain cannot resolve while the
                    // manual proxy on 18767 is also closed; both failures must surface as
                    // InvalidOperationException.
                    AppSettings.UploadEndpoint = "http://127.0.0.1:18766/closed";
                    Assert.Throws<InvalidOperationException>(() => ShareService.Upload(b));
                    AppSettings.UploadEndpoint = "http://upload.invalid/api.php";
                    AppSettings.ProxyMode = "manual";
                    AppSettings.ProxyHost = "127.0.0.1";
                    AppSettings.ProxyPort = 18767;
                    Assert.Throws<InvalidOperationException>(() => ShareService.Upload(b));
                    AppSettings.ProxyMode = "none";

                    // With upload disabled, the call is refused with the localised message and the
                    // store gains no file, so no upload reached the host.
                    int before = Directory.GetFiles(store).Length;
                    AppSettings.UploadEndpoint = "http://127.0.0.1:18765/api.php";
                    AppSettings.EnableUpload = false;
                    var refused = Assert.Throws<InvalidOperationException>(() => ShareService.Upload(b));
                    Assert.Equal(I18n.T("upload_disabled"), refused.Message);
                    Assert.Equal(before, Directory.GetFiles(store).Length);
                }
            }
            finally { host.Stop(); AppSettings.EnableUpload = false; }
        }

        /// <summary>
        /// In "none" mode the proxy is off, in "manual" mode any URI goes through the configured
        /// host and port, and in "system" mode the handler gets a proxy object different from the
        /// manual one.
        /// </summary>
        [Fact]
        public void EachProxyModeGivesItsProxy()
        {
            AppSettings.ProxyMode = "none";
            Assert.False(ShareService.CreateHandler().UseProxy);
            AppSettings.ProxyMode = "manual";
            AppSettings.ProxyHost = "127.0.0.1";
            AppSettings.ProxyPort = 3128;
            HttpClientHandler manual = ShareService.CreateHandler();
            Assert.True(manual.UseProxy);
            Assert.Equal(new Uri("http://127.0.0.1:3128/"), manual.Proxy.GetProxy(new Uri("http://h.example/")));
            AppSettings.ProxyMode = "system";
            HttpClientHandler system = ShareService.CreateHandler();
            Assert.True(system.UseProxy);
            Assert.NotSame(manual.Proxy, system.Proxy);
            AppSettings.ProxyMode = "none";
        }
    }
}
