/*
 * Runs FileSystem inside an ASP.NET application host built in a temporary copy of the NortaRo
 * site, because its paths resolve against the hosted application root. The host is created once,
 * on first use, and shared by every test. Each test passes a callback to SiteHost.Run, which
 * builds a FileSystem over a new container folder, checks where that folder lies, and runs the
 * callback in the hosted domain. Failures come back as exception text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using NortaRo;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// FileSystem in a context of the site, hosted in this process (Server.MapPath resolves
    /// against the site root only inside a hosted application): a copy of the site, with this
    /// assembly in its bin, runs each test in its own application domain.
    /// </summary>
    public class FileSystemTests
    {
        /// <summary>
        /// Built lazily, so the site copy and the application domain are made once per test run, in
        /// a folder named by a new GUID.
        /// </summary>
        private static readonly Lazy<SiteHost> Host = new Lazy<SiteHost>(() =>
        {
            string site = Path.Combine(Path.GetTempPath(), "backend-site-" + Guid.NewGuid().ToString("N"));
            // Web.config and the site's bin come from the NortaRo project, under the repository
            // root that Sample finds.
            string siteRoot = Path.Combine(Sample.Root, "002_NortaRo", "src", "NortaRo");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.Copy(Path.Combine(siteRoot, "Web.config"), Path.Combine(site, "Web.config"));
            // The hosted domain loads from the site's bin, so it also needs the xunit assemblies
            // (matched by *unit*) and this test assembly, which defines SiteHost and the test
            // lambdas.
            foreach (string dll in Directory.GetFiles(Path.Combine(siteRoot, "bin"), "*.dll")
                .Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*unit*.dll"))
                .Concat(new[] { typeof(SiteHost).Assembly.Location }))
                File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)), true);
            // Returns a proxy to a SiteHost created in the new domain, with virtual path "/"
            // mapped to the site folder.
            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
        });

        /// <summary>
        /// Derives from MarshalByRefObject so that calls through the returned proxy run inside the
        /// hosted domain, where HttpRuntime knows the site root.
        /// </summary>
        public class SiteHost : MarshalByRefObject
        {
            public void Run(Action<FileSystem, string> test)
            {
                string container = "storage-" + Guid.NewGuid().ToString("N");
                // A SimpleWorkerRequest gives FileSystem a request context for the page.
                HttpContext context = new HttpContext(new SimpleWorkerRequest("ContactusPage.aspx", string.Empty, TextWriter.Null));
                // A new container name on each call keeps one test's files away from another's.
                FileSystem storage = new FileSystem(container, null, false, context);
                try
                {
                    // The container must sit directly under the application root. The trailing
                    // separator is trimmed because DirectoryInfo.FullName may keep one.
                    Assert.Equal(Path.Combine(HttpRuntime.AppDomainAppPath, container), storage.Container.FullName.TrimEnd(Path.DirectorySeparatorChar));
                    test(storage, container);
                }
                catch (Exception e)
                {
                    // assertion failures are not serializable: their text crosses the domains
                    throw new InvalidOperationException(e.ToString());
                }
            }
        }

        [Fact]
        public void CreatesListsRenamesAndDeletesFilesAndFoldersUnderItsContainer()
        {
            Host.Value.Run((storage, container) =>
            {
            storage.CreateFolder("docs");
            IStorageFile file = storage.CreateFile("docs/a.txt");
            file.UploadFromStream(new MemoryStream(Encoding.UTF8.GetBytes("hello")));
            // Creating a file that already exists is refused with ArgumentException rather than
            // being overwritten.
            Assert.Throws<ArgumentException>(() => storage.CreateFile("docs/a.txt"));

            IStorageFile listed = storage.ListFiles("docs").Single();
            Assert.Equal("/" + container + "/docs/a.txt", listed.GetPath());
            Assert.Equal("a.txt", listed.GetName());
            Assert.Equal(5, listed.GetSize());
            Assert.Equal(".txt", listed.GetFileType());
            Assert.Equal("/" + container + "/docs/", storage.ListFolders(string.Empty).Single().GetPath());
            Assert.Equal("http://127.0.0.1:80/" + container + "/docs/a.txt", storage.GetPublicUrl("docs/a.txt"));

            storage.RenameFile("docs/a.txt", "docs/b.txt");
            Assert.False(storage.FileExists("docs/a.txt"));
            using (StreamReader reader = new StreamReader(storage.GetFile("docs/b.txt").OpenRead()))
                Assert.Equal("hello", reader.ReadToEnd());
            // Uploading to an existing file replaces its content, so the 5-byte "hello" becomes
            // "hi" with no leftover bytes.
            storage.GetFile("docs/b.txt").UploadFromStream(new MemoryStream(Encoding.UTF8.GetBytes("hi")));
            using (StreamReader reader = new StreamReader(storage.GetFile("docs/b.txt").OpenRead()))
                Assert.Equal("hi", reader.ReadToEnd());

            // Renaming the folder carries its contents, so b.txt is afterwards found under papers.
            storage.RenameFolder("docs", "papers");
            Assert.False(storage.DirectoryExists("docs"));
            storage.DeleteFile("papers/b.txt");
            storage.DeleteFolder("papers");
            Assert.Empty(storage.ListFolders(string.Empty));
            });
        }

        [Fact]
        public void PathsLeadingOutOfTheContainerAreRefused()
        {
            Host.Value.Run((storage, container) =>
            {
            // Both a relative climb out of the container and an absolute path to the site root are
            // refused before any file is touched.
            Assert.Throws<ArgumentException>(() => storage.FileExists("../Web.config"));
            Assert.Throws<ArgumentException>(() => storage.FileExists(HttpRuntime.AppDomainAppPath + "Web.config"));
            });
        }

        [Fact]
        public void FolderSizeCountsEveryDepthAndTheParentDropsTheLastName()
        {
            Host.Value.Run((storage, container) =>
            {
            // Creates the intermediate folder ab as well. The second call returns false because
            // the folder already exists.
            Assert.True(storage.TryCreateFolder("ab/b"));
            Assert.False(storage.TryCreateFolder("ab/b"));
            storage.CreateFile("ab/one.txt").UploadFromStream(new MemoryStream(new byte[3]));
            storage.CreateFile("ab/b/two.txt").UploadFromStream(new MemoryStream(new byte[4]));

            IStorageFolder inner = storage.GetDirectory("ab/b");
            Assert.Equal("/" + container + "/ab/b/", inner.GetPath());
            // Size sums every depth: 3 bytes in ab plus 4 bytes in ab/b gives 7.
            Assert.Equal(7, storage.GetDirectory("ab").GetSize());
            Assert.Equal("/" + container + "/ab/", inner.GetParent().GetPath());
            // A folder that still holds files and subfolders is not deleted; an IOException is
            // thrown instead.
            Assert.Throws<IOException>(() => storage.DeleteFolder("ab"));
            });
        }
    }
}
