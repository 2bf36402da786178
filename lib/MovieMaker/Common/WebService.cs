using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.Common.WebService
{
    public interface IWebService
    {
        /// <summary>
        /// Downloads url to savePath, reporting (total bytes, percent); true when it succeeded.
        /// </summary>
        Task<bool> RequestDownLoadAsync(string url, string savePath, Action<long, int> progress);
    }

    public class HttpWebService : IWebService
    {
        private static readonly HttpClient s_client = new HttpClient();
        private readonly ILog m_logger;

        public HttpWebService(ILog logger)
        {
            m_logger = logger;
        }

        public async Task<bool> RequestDownLoadAsync(string url, string savePath, Action<long, int> progress)
        {
            try
            {
                using (var response = await s_client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = File.Create(savePath))
                    {
                        var buffer = new byte[81920];
                        long done = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            done += read;
                            if (total > 0)
                            {
                                progress?.Invoke(total, (int)(done * 100 / total));
                            }
                        }
                    }
                    progress?.Invoke(total, 100);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_logger?.Log(LogType.Error, "download [" + url + "] fail", ex);
                return false;
            }
        }
    }
}
