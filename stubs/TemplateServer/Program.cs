// Stand-in for the template server: a plain HTTP server on this machine that serves the files of
// its site folder, and answers "<name>.zip" by zipping the folder "<name>" beside it, as the
// catalog's downloads ask. It knows nothing of accounts or versions.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace MovieMaker.Stubs.TemplateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8088/";
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("serving " + site + " on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, site);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    context.Response.Abort();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string site)
        {
            string path = Path.Combine(site, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            string folder = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            byte[] body = null;
            if (File.Exists(path))
            {
                body = File.ReadAllBytes(path);
            }
            else if (Path.GetExtension(path) == ".zip" && Directory.Exists(folder))
            {
                string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
                ZipFile.CreateFromDirectory(folder, zip);
                body = File.ReadAllBytes(zip);
                File.Delete(zip);
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + (body == null ? " 404" : " 200"));
            var response = context.Response;
            if (body == null)
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            // The preview window shows pages and pictures, and downloads the rest.
            string extension = Path.GetExtension(path);
            response.ContentType = extension == ".html" ? "text/html; charset=utf-8" : extension == ".png" ? "image/png" : "application/octet-stream";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
