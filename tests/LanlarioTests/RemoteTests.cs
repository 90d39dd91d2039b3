using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DevExpress.Xpo;
using Lanlario.Repository;
using Lanlario.Repository.Server;
using Xunit;

namespace LanlarioTests {
    public class RemoteTests {
        public static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        /// <summary>Starts the repository server stand-in on a free loopback port.</summary>
        public static RepositoryServer StartServer(string file, out string url) {
            url = $"http://localhost:{FreePort()}/";
            var server = new RepositoryServer(url, file);
            server.Start();
            return server;
        }
        static int FreePort() {
            // Port 0 makes the OS choose an unused port; the listener is stopped again so the
            // caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        public static string ZipFile(int length) {
            string file = TempFile(".zip");
            var bytes = new byte[length];
            // Seeding with the length makes the bytes the same on every run for a given size, so a
            // failure can be reproduced.
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        [Fact]
        public void PublishedReleaseIsReadBackOverHttp() {
            using (StartServer(TempFile(".xml"), out string url)) {
                string zip = ZipFile(300000);
                PublishRelease.Program.Main(new[] { url + "DataStore", zip, "Framework", "1.2", "preview" });

                // A null criteria returns any Release; the fresh temporary file holds only the one
                // just published.
                Release release = new Session(new RestApiDataStore(url + "DataStore")).FindObject<Release>(null);
                Assert.Equal(("Framework", "1.2", true), (release.Name, release.Version, release.Preview));
                var output = new MemoryStream();
                release.Data.SaveToStream(output);
                Assert.Equal(File.ReadAllBytes(zip), output.ToArray());
            }
        }

        [Fact]
        public void StoreThrowsWhenNothingListens() {
            // The port was just released and nothing is started on it, so the connection is
            // refused.
            var store = new RestApiDataStore($"http://localhost:{FreePort()}/DataStore");
            Assert.ThrowsAny<Exception>(() => new Session(store).FindObject<Release>(null));
        }
    }
}
