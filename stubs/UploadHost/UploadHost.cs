// Stand-in for the image upload host (the default is catbox.moe): a small HTTP server on this machine.
// It takes the catbox-style multipart POST (reqtype=fileupload, fileToUpload), stores the file,
// answers its URL as plain text, and serves the file back on GET.
// Run: mono stubs/UploadHost/bin/Debug/net48/UploadHost.exe [port] [folder]   (default 8765, a temp folder)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UploadHost
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "upload-host");
            Start(port, folder);
            Console.WriteLine("upload host: http://127.0.0.1:" + port + "/api.php -> " + folder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves on 127.0.0.1:port in the background; stop it with the listener.</summary>
        public static HttpListener Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    try { Handle(ctx, port, folder); }
                    catch (Exception ex) { Answer(ctx.Response, 500, ex.Message); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext ctx, int port, string folder)
        {
            HttpListenerRequest req = ctx.Request;
            if (req.HttpMethod == "GET" && req.Url.AbsolutePath.StartsWith("/files/"))
            {
                string path = Path.Combine(folder, Path.GetFileName(req.Url.AbsolutePath));
                if (!File.Exists(path)) { Answer(ctx.Response, 404, "not found"); return; }
                byte[] data = File.ReadAllBytes(path);
                ctx.Response.ContentType = path.EndsWith(".png") ? "image/png" : "image/jpeg";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
                return;
            }
            if (req.HttpMethod != "POST") { Answer(ctx.Response, 405, "POST a file"); return; }
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            Dictionary<string, KeyValuePair<string, byte[]>> parts = ParseMultipart(req.ContentType, body);
            KeyValuePair<string, byte[]> reqtype, file;
            // Only reqtype=fileupload is accepted, while catbox also takes other reqtype values
            // such as urlupload, which this stub answers with 400. Other fields, such as userhash,
            // are parsed but ignored here.
            if (!parts.TryGetValue("reqtype", out reqtype) || Encoding.UTF8.GetString(reqtype.Value) != "fileupload")
            { Answer(ctx.Response, 400, "reqtype must be fileupload"); return; }
            if (!parts.TryGetValue("fileToUpload", out file) || file.Value.Length == 0)
            { Answer(ctx.Response, 400, "fileToUpload missing"); return; }
            string ext = Path.GetExtension(file.Key ?? "").ToLowerInvariant();
            // The stored name ends in .jpg for .jpg or .jpeg uploads and in .png for everything
            // else, whatever the bytes. Catbox instead keeps the uploaded file's own extension.
            string name = Guid.NewGuid().ToString("N").Substring(0, 8) + (ext == ".jpg" || ext == ".jpeg" ? ".jpg" : ".png");
            File.WriteAllBytes(Path.Combine(folder, name), file.Value);
            Answer(ctx.Response, 200, "http://127.0.0.1:" + port + "/files/" + name);
        }

        private static void Answer(HttpListenerResponse r, int status, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            r.StatusCode = status;
            r.ContentType = "text/plain";
            r.OutputStream.Write(b, 0, b.Length);
            r.Close();
        }

        /// <summary>Form field name → (file name or null, bytes).</summary>
        private static Dictionary<string, KeyValuePair<string, byte[]>> ParseMultipart(string contentType, byte[] body)
        {
            var parts = new Dictionary<string, KeyValuePair<string, byte[]>>();
            int bi = (contentType ?? "").IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (bi < 0) return parts;
            byte[] delim = Encoding.ASCII.GetBytes("--" + contentType.Substring(bi + 9).Trim('"'));
            int pos = IndexOf(body, delim, 0);
            while (pos >= 0)
            {
                int headStart = pos + delim.Length + 2;
                int next = IndexOf(body, delim, headStart);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headStart);
                if (headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(body, headStart, headEnd - headStart);
                byte[] data = new byte[next - 2 - (headEnd + 4)];
                Buffer.BlockCopy(body, headEnd + 4, data, 0, data.Length);
                string name = Attribute(head, "name"), fileName = Attribute(head, "filename");
                if (name != null) parts[name] = new KeyValuePair<string, byte[]>(fileName, data);
                pos = next;
            }
            return parts;
        }

        private static string Attribute(string head, string key)
        {
            foreach (string piece in head.Replace("\r\n", ";").Split(';'))
            {
                string p = piece.Trim();
                if (p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return p.Substring(key.Length + 1).Trim('"');
            }
            return null;
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int k = 0;
                while (k < needle.Length && hay[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }
    }
}
