/*
 * End-to-end tests of a SOAP file-drop service. A shared fixture runs the service's start script
 * and waits until its endpoint answers. It then wraps each call in a SOAP envelope and reduces the
 * matching result element to strings. The test class drops files under fresh random names and
 * records each name along with its "1_" variant, so those paths can be deleted from the drop
 * folder after every test. The tests cover name collisions, appending, listing, deleting, random
 * picks, names containing "../" and a wrong secret.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DropBoxService.Tests
{
    // Starts the service with start.sh, makes SOAP calls to it as a client does, and stops it by its process id.
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// Endpoint is both polled and posted to; every file URL the service answers must start
        /// with Url, and Secret is sent as UploadSecret.
        /// </summary>
        public const string Endpoint = "http://localhost:8080/Dropbox.asmx", Url = "http://localhost:8080/Dropped/", Secret = "change-this-secret";
        static readonly XNamespace Tempuri = "http://tempuri.org/", Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Call matches its arguments to these names in order, so a method missing here throws
        /// KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string[]> Parameters = new()
        {
            ["CheckFileName"] = ["FileName"], ["DropFile"] = ["Data", "FileName", "Append"],
            ["ListDroppedFiles"] = [], ["DeleteFile"] = ["FileName"], ["GetRandomFilename"] = [],
        };
        public readonly HttpClient Http = new();
        public readonly string Folder;
        readonly Process host;

        public Service()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until one holds start.sh; trimming the
            // trailing slash makes GetDirectoryName return the parent rather than the same folder.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'))!;
            Folder = Path.Combine(root, "src", "Dropped");
            host = Process.Start("bash", Path.Combine(root, "start.sh"));
            // Polls once a second, and the fixture fails if the script's process exits or 180
            // attempts pass, about three minutes.
            for (var waited = 0; !Answers(); waited++)
            {
                Assert.False(host.HasExited || waited == 180, "the service did not start");
                Thread.Sleep(1000);
            }
        }

        bool Answers()
        {
            // A refused connection surfaces from Result as AggregateException and counts as not
            // yet up, as does a non-success status.
            try { return Http.GetAsync(Endpoint).Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        }

        // The arguments come in the method's order, the UploadSecret last; the answer is the result's text, or each item's.
        public string[] Call(string method, params object[] args)
        {
            // Zip stops at the shorter sequence, so DropFile pairs four values: Data, FileName,
            // Append and UploadSecret.
            var names = Parameters[method].Append("UploadSecret");
            var body = new XElement(Tempuri + method, names.Zip(args, (name, value) =>
                new XElement(Tempuri + name, value is byte[] bytes ? Convert.ToBase64String(bytes) : value)));
            var content = new StringContent(new XElement(Soap + "Envelope", new XElement(Soap + "Body", body)).ToString(), Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", $"\"{Tempuri}{method}\"");
            var answer = Http.PostAsync(Endpoint, content).Result.Content.ReadAsStringAsync().Result;
            // Single throws unless exactly one result element came back, so a SOAP fault fails the
            // test.
            var result = XDocument.Parse(answer).Descendants(Tempuri + method + "Result").Single();
            // An array result yields each child's text; an empty result yields [""].
            return result.HasElements ? result.Elements().Select(e => e.Value).ToArray() : [result.Value];
        }

        /// <summary>
        /// Killing the whole tree also stops the children started by start.sh, not just bash.
        /// </summary>
        public void Dispose() => host.Kill(entireProcessTree: true);
    }

    /// <summary>
    /// xUnit shares one Service across the class but builds a new instance per test, so each test
    /// has its own dropped list.
    /// </summary>
    public class DropboxTests(Service service) : IClassFixture<Service>, IDisposable
    {
        readonly List<string> dropped = [];

        string Drop(string text, string? name = null, bool append = false)
        {
            name ??= Guid.NewGuid().ToString("N") + ".txt";
            // Both names are recorded because a drop onto a taken name is stored as "1_" plus the
            // name.
            dropped.AddRange([name, "1_" + name]);
            var url = service.Call("DropFile", Encoding.UTF8.GetBytes(text), name, append, Service.Secret).Single();
            Assert.StartsWith(Service.Url, url);
            return url.Substring(Service.Url.Length);
        }

        string Download(string name) => service.Http.GetStringAsync(Service.Url + name).Result;

        string[] List() => service.Call("ListDroppedFiles", Service.Secret);

        /// <summary>
        /// File.Delete ignores missing files, so names that were recorded but never written do no
        /// harm.
        /// </summary>
        public void Dispose() => dropped.ForEach(name => File.Delete(Path.Combine(service.Folder, name)));

        [Fact]
        public void CheckFileNamePrefixesATakenName()
        {
            var name = Guid.NewGuid().ToString("N");
            Assert.Equal(name, service.Call("CheckFileName", name, Service.Secret).Single());
            Drop("x", name);
            Assert.Equal("1_" + name, service.Call("CheckFileName", name, Service.Secret).Single());
        }

        [Fact]
        public void DropFileStoresUnderAFreeNameOrAppends()
        {
            var name = Drop("hello");
            Assert.Equal("hello", Download(name));
            Assert.Equal("1_" + name, Drop("other", name));
            Assert.Equal("other", Download("1_" + name));
            // Appending keeps the original name instead of taking the "1_" one.
            Assert.Equal(name, Drop(" world", name, append: true));
            Assert.Equal("hello world", Download(name));
            Download(Drop("x", "a " + name));
            // Recorded first, so cleanup removes the file even if the service wrote it outside the
            // folder.
            dropped.Add("../" + name);
            service.Call("DropFile", new byte[] { 1 }, "../" + name, true, Service.Secret);
            Assert.False(File.Exists(Path.Combine(service.Folder, "../" + name)));
        }

        [Fact]
        public void ListAndDeleteAnswerTheUrlsOfTheFiles()
        {
            string gone = Drop("1"), kept = Drop("2");
            // Superset, because files from other tests or runs may already be listed.
            Assert.Superset(new HashSet<string> { Service.Url + gone, Service.Url + kept }, List().ToHashSet());
            // DeleteFile answers the URLs that remain after the deletion.
            var rest = service.Call("DeleteFile", gone, Service.Secret);
            Assert.False(File.Exists(Path.Combine(service.Folder, gone)));
            Assert.DoesNotContain(Service.Url + gone, rest);
            Assert.Contains(Service.Url + kept, rest);
            dropped.Add("../" + gone);
            // A real file above the folder must survive a "../" delete.
            File.WriteAllText(Path.Combine(service.Folder, "../" + gone), "");
            service.Call("DeleteFile", "../" + gone, Service.Secret);
            Assert.True(File.Exists(Path.Combine(service.Folder, "../" + gone)));
        }

        [Fact]
        public void GetRandomFilenameAnswersADroppedFilesUrl()
        {
            // An empty folder lists as [""], and in that case a random pick must answer the same.
            if (List() is [""])
                Assert.Equal([""], service.Call("GetRandomFilename", Service.Secret));
            Drop("1");
            Drop("2");
            var url = service.Call("GetRandomFilename", Service.Secret).Single();
            Assert.Contains(url, List());
            Assert.Contains(Download(url.Substring(Service.Url.Length)), new[] { "1", "2" });
        }

        [Fact]
        public void EveryMethodRefusesAWrongSecret()
        {
            foreach (var args in new object[][] { ["CheckFileName", "a"], ["DropFile", new byte[] { 1 }, "a", false], ["ListDroppedFiles"], ["DeleteFile", "a"], ["GetRandomFilename"] })
                Assert.Equal(["UploadSecret wrong!"], service.Call((string)args[0], [.. args.Skip(1), "wrong"]));
            Assert.False(File.Exists(Path.Combine(service.Folder, "a")));
        }
    }
}
