using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Win;
using DevExpress.Xpo;
using Lanlario.Repository;
using Lanlario.Repository.Client.Module;
using Lanlario.Repository.Client.Module.BusinessObjects;
using Lanlario.Repository.Server;
using Xunit;

namespace LanlarioTests {
    /// <summary>The repository server with three published releases, two of them previews, and the client's configuration.</summary>
    public class ClientFixture : IDisposable {
        /// <summary>
        /// Each fixture gets its own server and local store files, so data from an earlier run
        /// never shows up.
        /// </summary>
        public readonly string ServerFile = RemoteTests.TempFile(".xml");
        public readonly string LocalFile = RemoteTests.TempFile(".xml");
        public readonly string Url;
        readonly RepositoryServer server;
        public ClientFixture() {
            server = RemoteTests.StartServer(ServerFile, out Url);
            // Publishes three releases, each with a 1,000-byte zip: A 1.0 and C 3.0 as previews
            // and B 2.0 as a release. The release-type counts in ReleaseListFiltersByReleaseType
            // depend on this two-to-one split.
            foreach (string[] release in new[] { new[] { "A", "1.0", "preview" }, new[] { "B", "2.0" }, new[] { "C", "3.0", "preview" } })
                PublishRelease.Program.Main(new[] { Url + "DataStore", RemoteTests.ZipFile(1000) }.Concat(release).ToArray());
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var setting in new[] { ("RemoteRepositoryInfo", Url + "DataStore"), ("LocalRepositoryInfo", "XpoProvider=InMemoryDataStore;Data Source=" + LocalFile) }) {
                // Removing first means a setting left in the config by an earlier run is replaced
                // by this run's value.
                config.ConnectionStrings.ConnectionStrings.Remove(setting.Item1);
                config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(setting.Item1, setting.Item2));
            }
            config.Save();
            // Without this refresh, ConfigurationManager would keep serving the connection strings
            // it cached before the save.
            ConfigurationManager.RefreshSection("connectionStrings");
        }
        public void Dispose() => server.Dispose();
    }

    public class ClientTests : IClassFixture<ClientFixture> {
        readonly ClientFixture fixture;
        public ClientTests(ClientFixture fixture) { this.fixture = fixture; }

        /// <summary>Starts the client as its Program does, typing the lines into its window.</summary>
        static string Run(params string[] lines) {
            // The lines, joined by newlines, are the window's input, and everything it prints is
            // collected in Out.
            var application = new WinApplication { In = new StringReader(string.Join("\n", lines)), Out = new StringWriter() };
            application.Modules.Add(new ClientModule());
            application.Setup();
            application.Start();
            return application.Out.ToString();
        }
        int Count<T>(CriteriaOperator criteria = null) => Local().GetObjects(typeof(T), criteria).Count;
        /// <summary>
        /// Each call opens a new session on the local file, so the counts see only what the client
        /// has saved.
        /// </summary>
        Session Local() => new Session(XpoDefault.GetConnectionProvider("XpoProvider=InMemoryDataStore;Data Source=" + fixture.LocalFile));
        static int Matches(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.Multiline).Count;

        [Fact]
        public void StartRoutesTablesAndSeedsOnce() {
            Assert.StartsWith("Navigation: Release, VisualStudio", Run());
            // The second start must not seed again: the SystemData row with key 1 and the
            // countries each exist once.
            Run();
            Assert.Equal(1, Count<SystemData>(CriteriaOperator.Parse("Key=?", 1)));
            Assert.Equal(Lanlario.Repository.Client.Module.DatabaseUpdate.CountryArrays.Names.Length, Count<CountryLocal>());
            // Release rows belong on the server, so the local file must not hold a Release table.
            Assert.DoesNotContain("<Name>Release</Name>", File.ReadAllText(fixture.LocalFile));
            Assert.Contains("<Name>Release</Name>", File.ReadAllText(fixture.ServerFile));
        }

        [Fact]
        public void DetectVisualStudioRecordsInstallations() {
            string root = Directory.CreateDirectory(RemoteTests.TempFile("")).FullName;
            // 2019 has a VSIXInstaller and 2022 has none. Installer holds no devenv.exe.
            foreach (string file in new[] { "2019/Common7/IDE/devenv.exe", "2019/Common7/IDE/VSIXInstaller.exe", "2022/IDE/devenv.exe", "Installer/setup.exe" }) {
                string path = Path.Combine(root, "Microsoft Visual Studio", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
            Environment.SetEnvironmentVariable("PROGRAMFILES(X86)", root);
            Environment.SetEnvironmentVariable("USERPROFILE", root);

            // Runs detection twice. Each run reports the missing 2022 VSIXInstaller once, which
            // gives two errors and two successes, but still only two records.
            string output = Run("Detect Visual Studio", "Detect Visual Studio", "VisualStudio");
            Assert.Equal(2, Matches(output, "^Error Lanlario: VSIXInstaller.exe was not found"));
            Assert.Equal(2, Matches(output, "^Success Success: The detection of visual studio is completed!"));
            var records = Local().GetObjects(typeof(VisualStudio), null).Cast<VisualStudio>().OrderBy(v => v.Name).ToList();
            Assert.Equal(new[] { "2019", "2022" }, records.Select(v => v.Name));
            Assert.EndsWith("VSIXInstaller.exe", records[0].VSIXInstaller);
            Assert.Null(records[1].VSIXInstaller);
            Assert.Equal(Path.Combine(root, "Microsoft Visual Studio", "2022/IDE/devenv.exe"), records[1].Path);
            Assert.StartsWith(root, records[1].ItemTemplateFolder);
            // Only the 2022 record, which has no VSIXInstaller, is listed in yellow.
            Assert.Equal(1, Matches(output, @"^\d+\. .*Name=2022 .*\[Yellow\]$"));
            Assert.Equal(0, Matches(output, @"^\d+\. .*Name=2019 .*\[Yellow\]$"));
        }

        [Fact]
        public void DetectVisualStudioFailsWithoutItsFolder() {
            // A program-files folder with no Visual Studio folder makes detection fail, and no
            // record may be added.
            Environment.SetEnvironmentVariable("PROGRAMFILES(X86)", Directory.CreateDirectory(RemoteTests.TempFile("")).FullName);
            int before = Count<VisualStudio>();
            Assert.Contains("Error: Could not find a part of the path", Run("Detect Visual Studio"));
            Assert.Equal(before, Count<VisualStudio>());
        }

        [Fact]
        public void ReleaseListFiltersByReleaseType() {
            string output = Run("Release", "Release Type Preview", "Release Type Release", "Release Type All", "Release Type All", "Release Type Preview");
            // The list shows 3, 2, 1, 3, 3 and 2 rows for the six lines in turn. The first and
            // last pieces of the split hold no numbered row.
            int[] rows = output.Split("Actions:").Select(block => Matches(block, @"^\d+\. ")).ToArray();
            Assert.Equal(new[] { 0, 3, 2, 1, 3, 3, 2, 0 }, rows);
        }

        [Fact]
        public void InstallWithoutActivationSignsUpAndIsRefused() {
            // The first OK has no email and must fail on Email alone, since FullName was given.
            // The second OK reaches Activation/SendEmail, which the server refuses with 403.
            string output = Run("Release", "open 1", "Install", "FullName=Jo", "Country=France", "OK", "Email=jo@example.com", "OK");
            string[] errors = Regex.Matches(output, "^Error: .*$", RegexOptions.Multiline).Select(m => m.Value).ToArray();
            Assert.Contains("SignUpLocal: ", output);
            Assert.Equal(2, errors.Length);
            Assert.Contains("Sign up Email Required", errors[0]);
            Assert.DoesNotContain("FullName", errors[0]);
            Assert.StartsWith("Error: Error status:Forbidden", errors[1]);
            Assert.Null(Local().FindObject<SystemData>(CriteriaOperator.Parse("Key=?", 1)).Data);
        }

        [Fact]
        public void ActivateRefusesAWrongKey() {
            // The first key is valid Base-64 but is refused by the activation check. The second
            // key fails to decode.
            string output = Run("Activate", "FullName=Jo", "Email=jo@example.com", "Country=France", "ActivationKey=" + Convert.ToBase64String(new byte[32]), "OK",
                "Activate", "Country=France", "ActivationKey=not base64!", "OK");
            Assert.Contains("ActivationParametersLocal: ", output);
            Assert.Equal(1, Matches(output, "^Error Lanlario: Invalid Activation$"));
            Assert.Equal(1, Matches(output, "^Error: The input is not a valid Base-64 string"));
            Assert.Null(Local().FindObject<SystemData>(CriteriaOperator.Parse("Key=?", 1)).Data);
            // Neither attempt may add a row to the server's ActivatedUsers.
            Assert.Empty(new Session(new RestApiDataStore(fixture.Url + "DataStore")).GetObjects(typeof(ActivatedUsers), null));
        }
    }
}
