/*
 * These tests run the updater the way users do, each in its own temporary tree. Update builds an
 * install folder, puts a v1.1.0 release in a sibling "releases" folder and starts the
 * GitHubReleases stub on a free loopback port. It then runs the updater with GITHUB_API_URL
 * pointing at that port and returns the updater's stdout along with sorted file listings taken
 * before and after the run. The facts then check the install folder, version.json and the output
 * text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Update_sineris.Tests
{
    // Программа запускается так же, как у пользователей: в своей папке установки, против заглушки GitHub
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each fact, so each test gets its own root, which Dispose
        /// removes recursively.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("updater").FullName;

        // Файлы программы обновления, которые кладутся в папку установки
        private static readonly string[] ProgramFiles = { "Update_sineris.dll", "Update_sineris.runtimeconfig.json", "Newtonsoft.Json.dll" };

        public void Dispose() => Directory.Delete(root, true);

        // Раскладывает папку установки (программа, version.json, psycho.db, files), релиз v1.1.0 с архивом
        // из записей zip (без архива, если zip == null), запускает заглушку и программу.
        // Возвращает вывод программы и списки файлов папки до и после запуска.
        private static (string Output, string[] Before, string[] After) Update(string app, string version, string[] zip,
            bool db = true, bool serve = true, params string[] files)
        {
            // The test output folder must hold the updater's files and GitHubReleases.dll.
            string bin = AppContext.BaseDirectory;
            Directory.CreateDirectory(app);
            foreach (var name in ProgramFiles)
                File.Copy(Path.Combine(bin, name), Path.Combine(app, name));
            foreach (var name in files)
            {
                // Creates parent folders for nested names such as "Stale/old.txt". Each file's
                // content is its own relative name, so later asserts can tell which copy a path
                // holds.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, name)));
                File.WriteAllText(Path.Combine(app, name), name);
            }
            // The doubled braces are escapes, so the file reads {"version": "1.0.0"} for version
            // "1.0.0".
            File.WriteAllText(Path.Combine(app, "version.json"), $"{{\"version\": \"{version}\"}}");
            if (db) File.WriteAllText(Path.Combine(app, "psycho.db"), "");

            // The releases folder sits beside the install folder. For that reason ReportsErrors
            // gives each call its own parent folder (nodb, nozip and so on), so the calls share no
            // release.
            string releases = Path.Combine(Path.GetDirectoryName(app), "releases");
            string release = Directory.CreateDirectory(Path.Combine(releases, "v1.1.0")).FullName;
            // Gives the release a second asset next to the archive.
            File.WriteAllText(Path.Combine(release, "notes.txt"), "");
            if (zip != null)
                using (var archive = ZipFile.Open(Path.Combine(release, "Sineris.zip"), ZipArchiveMode.Create))
                    foreach (var name in zip)
                    {
                        var entry = archive.CreateEntry(name);
                        // The upper 16 bits of a zip entry's external attributes hold the Unix
                        // mode. Octal 100755 means a regular file with rwxr-xr-x, so an extracted
                        // script can be executed on Unix.
                        entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                        using var writer = new StreamWriter(entry.Open());
                        // TestConnectAI.exe becomes a shell script that creates "started" beside
                        // itself. Every other entry holds its own name.
                        writer.Write(name.EndsWith("TestConnectAI.exe") ? "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n" : name);
                    }

            // Port 0 lets the OS choose a free port. The listener is stopped so the stub can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string api = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            Process Dotnet(string args)
            {
                var info = new ProcessStartInfo("dotnet", args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                info.Environment["GITHUB_API_URL"] = api;
                return Process.Start(info);
            }

            // Sorting makes the before/after listings comparable with Assert.Equal.
            string[] Listing() => Directory.GetFiles(app, "*", SearchOption.AllDirectories).Order().ToArray();
            string[] before = Listing();
            // With serve false no stub starts, so the updater hits a closed port.
            using var stub = serve ? Dotnet($"\"{Path.Combine(bin, "GitHubReleases.dll")}\" --urls {api} --releases \"{releases}\"") : null;
            try
            {
                using var http = new HttpClient();
                // Polls the stub every 200 ms. From i = 150 onward the filter no longer matches,
                // so the next failure is thrown. The loop is skipped when serve is false.
                for (int i = 0; serve; i++)
                {
                    try { http.GetAsync($"{api}/repos/o/r/releases").Result.EnsureSuccessStatusCode(); break; }
                    catch (Exception) when (i < 150) { Thread.Sleep(200); }
                }
                using var updater = Dotnet($"\"{Path.Combine(app, "Update_sineris.dll")}\"");
                // Stdout is read to the end before waiting for exit. Stderr is read and discarded.
                string output = updater.StandardOutput.ReadToEnd();
                updater.StandardError.ReadToEnd();
                updater.WaitForExit();
                return (output, before, Listing());
            }
            finally
            {
                // Kills the stub and its child processes even when the test throws.
                stub?.Kill(true);
            }
        }

        [Fact]
        public void InstallsNewerRelease()
        {
            string app = Path.Combine(root, "app");
            // "Sineris/../climb.txt" would end up in root if the archive were unpacked without
            // path checks. The test asserts that it does not.
            var (output, _, _) = Update(app, "1.0.0",
                new[] { "Sineris/", "Sineris/sub/new.txt", "Sineris/Update_sineris.exe", "Sineris/../climb.txt", "Sineris/TestConnectAI.exe" },
                files: new[] { "stale.txt", "Stale/old.txt", "Video/v.txt", "Image/i.txt" });

            Assert.Contains("Найдена новая версия: v1.1.0", output);
            Assert.False(File.Exists(Path.Combine(app, "stale.txt")));
            Assert.False(Directory.Exists(Path.Combine(app, "Stale")));
            Assert.True(File.Exists(Path.Combine(app, "Video", "v.txt")) && File.Exists(Path.Combine(app, "Image", "i.txt")));
            Assert.True(File.Exists(Path.Combine(app, "psycho.db")));
            Assert.Equal("Sineris/sub/new.txt", File.ReadAllText(Path.Combine(app, "sub", "new.txt")));
            Assert.False(File.Exists(Path.Combine(app, "Update_sineris.exe")));
            Assert.True(ProgramFiles.All(name => File.Exists(Path.Combine(app, name))), "удалены файлы программы обновления");
            Assert.False(File.Exists(Path.Combine(root, "climb.txt")));
            Assert.Contains("\"1.1.0\"", File.ReadAllText(Path.Combine(app, "version.json")));
            Assert.False(File.Exists(Path.Combine(app, "update.zip")));
            // Waits up to 5 s (50 × 100 ms) for the launched script to create "started".
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(app, "started")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(app, "started")), "основное приложение не запущено");
        }

        [Fact]
        public void SaysLatestWhenUpToDate()
        {
            string app = Path.Combine(root, "app");
            // The installed version equals the release version, so no file may change.
            var (output, before, after) = Update(app, "1.1.0", new[] { "Sineris/", "Sineris/TestConnectAI.exe" });

            Assert.Contains("У вас установлена последняя версия.", output);
            Assert.Equal(before, after);
            Assert.Equal("{\"version\": \"1.1.0\"}", File.ReadAllText(Path.Combine(app, "version.json")));
        }

        [Fact]
        public void ReportsErrors()
        {
            string[] good = { "Sineris/", "Sineris/TestConnectAI.exe" };

            // Without psycho.db nothing is touched, and stale.txt is still present afterwards.
            var noDb = Update(Path.Combine(root, "nodb", "app"), "1.0.0", good, db: false, files: "stale.txt");
            Assert.Contains("не найден. Обновление невозможно.", noDb.Output);
            Assert.Equal(noDb.Before, noDb.After);

            Assert.Contains("Архив обновлений не найден.", Update(Path.Combine(root, "nozip", "app"), "1.0.0", null).Output);
            string noRoot = Path.Combine(root, "noroot", "app");
            // This archive has no standalone "Sineris/" entry. The folder must stay as it was.
            Assert.Contains("Папка верхнего уровня не найдена в архиве.",
                Update(noRoot, "1.0.0", new[] { "Sineris/TestConnectAI.exe" }, files: "stale.txt").Output);
            Assert.True(File.Exists(Path.Combine(noRoot, "stale.txt")), "папка очищена без распаковки");
            // No stub is running, so the API request fails.
            Assert.Contains("Ошибка при проверке обновлений", Update(Path.Combine(root, "noapi", "app"), "1.0.0", good, serve: false).Output);
        }
    }
}
