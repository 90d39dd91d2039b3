/*
 * Uploads a local file as a new release straight to the repository server. It builds a Session
 * over RestApiDataStore, fills a MultiPartFile from the file, then creates a Release pointing at
 * it, and one CommitChanges sends them all.
 */
using System;
using System.IO;
using DevExpress.Xpo;
using Lanlario.Repository;

namespace PublishRelease {
    /// <summary>
    /// Publishes a release to the remote repository:
    /// dotnet run --project examples/PublishRelease -- http://localhost:5080/DataStore FILE.zip NAME VERSION [preview]
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            var session = new Session(new RestApiDataStore(args[0]));
            var data = new MultiPartFile(session);
            using (FileStream stream = File.OpenRead(args[1])) {
                data.LoadFromStream(Path.GetFileName(args[1]), stream);
            }
            // Preview is set only when a fifth argument is exactly "preview".
            var release = new Release(session) { Name = args[2], Version = args[3], Preview = args.Length > 4 && args[4] == "preview", Data = data };
            session.CommitChanges();
            Console.WriteLine($"Published {release.Name} {release.Version} ({data.Size} bytes in {data.FileParts.Count} parts)");
        }
    }
}
