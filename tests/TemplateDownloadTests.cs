/*
 * Tests the template download path from start to finish. A template is generated and zipped into
 * an archive, and a catalog file naming that archive is written into a templates folder. The
 * repository should then list the template as new, not downloaded and not enabled. A one-shot
 * local HttpListener serves the archive, HttpWebService downloads it to the element's store path
 * while reporting progress, and the archive is unpacked into the elements directory before
 * LoadDnldTpl registers it. A second test checks that a download from a port with no listener
 * returns false and logs an error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Common.WebService;
using MovieMaker.TemplateModule.Storage;
using Xunit;

namespace MovieMaker.TemplateModule.Tests
{
    /// <summary>
    /// A catalog template is listed as not downloaded, then downloaded over HTTP, unpacked
    /// and registered, as DnldElement does it.
    /// </summary>
    public class TemplateDownloadTests
    {
        /// <summary>
        /// The {0} in RelativePath is filled by string.Format with the temporary folder's name, so
        /// each run gets its own element path. The download and preview URLs are relative, and the
        /// assertions below expect them prefixed with a fixed loopback server address.
        /// </summary>
        private const string Catalog =
            "<Catalog><ClientCategoryFile><Title>Birthday</Title><Catelog>Festival</Catelog>" +
            "<DownloadUrl>templates/Birthday.zip</DownloadUrl><PreviewUrl>templates/Birthday/Birthday.png</PreviewUrl>" +
            "<RelativePath>Birthday_{0}</RelativePath>" +
            "<MinVersion>99.0</MinVersion></ClientCategoryFile></Catalog>";

        [Fact]
        public void CatalogTemplate_IsDownloadedUnpackedAndRegistered()
        {
            using (var files = new TestFiles())
            {
                // The archive a server offers: a generated template's files.
                var service = new VideoTemplateService(new ListLog());
                Assert.True(service.GenerateTemplate("Birthday", TemplateGenerationTests.Project(files)));
                string archive = Path.Combine(files.Folder, "Birthday.zip");
                // Every file in the generated template folder is packed into Birthday.zip, which
                // is the only payload the test server returns.
                Assert.True(CompressUtl.CompressMulti(Directory.GetFiles(service.SavePath), archive));

                string relative = Path.GetFileName(files.Folder);
                string templates = Path.Combine(files.Folder, "Templates");
                files.Write(Path.Combine("Templates", TemplateRepository.CatalogFileName), string.Format(Catalog, relative));
                var repository = new TemplateRepository(new ListLog(), templates);
                // Single fails the test unless the catalog yields exactly one template.
                var model = repository.GetAllTpls().Single();
                Assert.True(model.IsNewTp);
                Assert.False(model.IsDownload);
                Assert.False(model.Enable);
                Assert.Equal("Festival", model.TpCatelog);
                Assert.Equal("http://127.0.0.1:8088/templates/Birthday.zip", model.ElementModel.DownloadUrl);
                Assert.Equal("http://127.0.0.1:8088/templates/Birthday/Birthday.png", model.URL);

                int port;
                // Binding to port 0 lets the operating system pick a free port, and stopping the
                // probe frees it for the HttpListener. The download below uses this port, not the
                // one in the catalog URL.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                using (var listener = new HttpListener())
                {
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    listener.Start();
                    // The server task answers exactly one request with the whole archive and its
                    // Content-Length, then ends.
                    var serve = Task.Run(() =>
                    {
                        var context = listener.GetContext();
                        byte[] bytes = File.ReadAllBytes(archive);
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    });

                    var clientElem = model.ElementModel;
                    var progress = new List<int>();
                    // The callback records each reported progress value and ignores the total.
                    var download = new HttpWebService(new ListLog()).RequestDownLoadAsync("http://127.0.0.1:" + port + "/templates/Birthday.zip", clientElem.ElemStorePath, (total, p) => progress.Add(p));
                    // Wait gives up after 10000 ms, so a hanging download fails the test instead
                    // of blocking it.
                    Assert.True(download.Wait(10000));
                    Assert.True(download.Result);
                    serve.Wait(10000);
                    Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(clientElem.ElemStorePath));
                    // The last progress value reported must be 100 once the download completes.
                    Assert.Equal(100, progress.Last());

                    // Unpacking into the elements directory under the catalog's relative path has
                    // to come before LoadDnldTpl, because the assertions below expect the project
                    // file and stages to be found there.
                    CompressUtl.DeCompressDirectory(clientElem.ElemStorePath, Path.Combine(TemplateRepository.ElementsDirectory, clientElem.RelativePath));
                    repository.LoadDnldTpl(model);
                }

                Assert.True(model.IsDownload);
                Assert.True(File.Exists(model.ProjectFile));
                Assert.Equal(new[] { "c1", "c2" }, model.Stages.Single().Clips.Select(c => c.ID));
                // Listed again, the unpacked template counts as downloaded.
                Assert.True(new TemplateRepository(new ListLog(), templates).GetAllTpls().Single().IsDownload);
            }
        }

        [Fact]
        public void Download_FailsForAnAddressThatDoesNotAnswer()
        {
            using (var files = new TestFiles())
            {
                // The port is freed again before the request, so nothing listens on it and the
                // connection is expected to fail.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var log = new ListLog();

                Assert.False(new HttpWebService(log).RequestDownLoadAsync("http://127.0.0.1:" + port + "/x.zip", Path.Combine(files.Folder, "x.zip"), null).Result);
                // ListLog starts each line with the LogType name, so this looks for an entry
                // logged with the Error type.
                Assert.Contains(log.Lines, l => l.StartsWith("Error"));
            }
        }
    }
}
