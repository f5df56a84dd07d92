/*
 * Checks the repository's GitHub releases for a tag newer than the one stored in version.json. If
 * one is found, it downloads that release's zip asset, clears the application folder except for
 * preserved content, extracts the archive's top-level folder into it, rewrites version.json and
 * starts the application. Main runs the whole flow and calls DeleteUnnecessaryFiles only after the
 * archive is saved, opened and its root folder found. DeleteUnnecessaryFiles uses GetRelativePath
 * to match each path against its exception prefixes. Errors raised inside Main's try block are
 * printed to the console instead of ending the process with an exception.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Linq;

namespace Update_sineris
{
    class Program
    {
        // Репозиторий GitHub
        private static readonly string RepoOwner = "example-owner";
        private static readonly string RepoName = "Sineris";
        // Адрес API GitHub (переменная окружения GITHUB_API_URL)
        private static readonly string ApiUrl = Environment.GetEnvironmentVariable("GITHUB_API_URL") ?? "https://api.github.com";

        static async Task Main(string[] args)
        {
            Console.WriteLine("Проверка обновлений...");

            // Путь до папки приложения и файлов
            string appFolder = AppDomain.CurrentDomain.BaseDirectory;
            string localVersionPath = Path.Combine(appFolder, "version.json");
            string localDBPath = Path.Combine(appFolder, "psycho.db");

            // Проверяем наличие локальных файлов
            if (!File.Exists(localVersionPath) || !File.Exists(localDBPath))
            {
                Console.WriteLine("Локальный файл version.json не найден. Обновление невозможно.");
                Console.WriteLine("Нажмите любую клавишу для выхода.");
                Console.ReadKey();
                return;
            }

            try
            {
                HttpClient client = new HttpClient();

                // Получаем информацию о последнем релизе
                string releasesUrl = $"{ApiUrl}/repos/{RepoOwner}/{RepoName}/releases";
                // The GitHub API rejects requests that carry no User-Agent header.
                client.DefaultRequestHeaders.Add("User-Agent", "CSharpApp");

                string response = await client.GetStringAsync(releasesUrl);
                JArray releases = JArray.Parse(response);

                // Последний релиз
                JToken latestRelease = releases[0];
                string latestVersion = latestRelease["tag_name"].ToString();

                // Получаем список активов (файлов для загрузки)
                JArray assets = latestRelease["assets"] as JArray;
                // The match is case-sensitive, so an asset named "X.ZIP" is not found.
                JToken zipAsset = assets.FirstOrDefault(a => a["name"].ToString().EndsWith(".zip"));

                if (zipAsset == null)
                {
                    Console.WriteLine("Архив обновлений не найден.");
                    return;
                }

                string downloadUrl = zipAsset["browser_download_url"].ToString();  // Ссылка на ZIP-архив

                string currentVersion = "0.0.0";
                if (File.Exists(localVersionPath))
                {
                    var versionJson = JObject.Parse(File.ReadAllText(localVersionPath));
                    currentVersion = versionJson["version"].ToString();
                }

                // Сравниваем версии и обновляемся только если новая версия новее
                if (new Version(latestVersion.TrimStart('v')) > new Version(currentVersion))
                {
                    Console.WriteLine($"Найдена новая версия: {latestVersion} (текущая: {currentVersion})");

                    // Скачиваем ZIP-архив
                    Console.WriteLine("Скачивание обновления...");
                    byte[] fileData = await client.GetByteArrayAsync(downloadUrl);

                    // Путь сохранения архива
                    string archivePath = Path.Combine(appFolder, "update.zip");
                    // The archive is saved inside the application folder, replacing any earlier
                    // update.zip; the cleanup exception list keeps it while it is open.
                    File.WriteAllBytes(archivePath, fileData);

                    // Распаковываем архив и обрабатываем его
                    Console.WriteLine("Распаковка обновления...");
                    using (var archive = ZipFile.OpenRead(archivePath))
                    {
                        string rootFolder = null;

                        // Находим папку верхнего уровня в архиве
                        foreach (var entry in archive.Entries)
                        {
                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            {
                                rootFolder = entry.FullName;
                                break;
                            }
                        }

                        if (rootFolder == null)
                        {
                            Console.WriteLine("Папка верхнего уровня не найдена в архиве.");
                            return;
                        }

                        // Очищаем старые файлы, кроме указанного исключения
                        DeleteUnnecessaryFiles(appFolder);

                        // The trailing separator makes the prefix check below reject sibling
                        // folders, e.g. base "C:\App\" does not match "C:\App2\x".
                        string appFolderFullPath = Path.GetFullPath(appFolder);
                        if (!appFolderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            appFolderFullPath += Path.DirectorySeparatorChar;
                        }

                        // Распаковываем только файлы внутри корневой папки, игнорируя саму папку и exe-запускатель
                        foreach (var entry in archive.Entries)
                        {
                            // Directory entries have an empty Name and are skipped, as are entries
                            // outside the root folder.
                            if (entry.FullName.StartsWith(rootFolder) && !string.IsNullOrWhiteSpace(entry.Name))
                            {
                                // Вычисляем путь для файла внутри корневой папки
                                string relativePath = entry.FullName.Substring(rootFolder.Length);
                                string destinationPath = Path.GetFullPath(Path.Combine(appFolder, relativePath));

                                // Файл должен оставаться внутри папки приложения
                                if (!destinationPath.StartsWith(appFolderFullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // The running updater's own executable is not overwritten; only a
                                // top-level entry with that exact name matches.
                                if (relativePath.Equals("Update_sineris.exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // Создаем папку, если её нет
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                                // Если это не папка, то распаковываем файл
                                if (!entry.FullName.EndsWith("/"))
                                {
                                    // Overwrite is needed because files kept by the cleanup can
                                    // already exist at the destination.
                                    entry.ExtractToFile(destinationPath, true);
                                }
                            }
                        }
                    }

                    // Обновляем файл версии
                    JObject newVersionJson = new JObject
                    {
                        ["version"] = latestVersion.TrimStart('v')
                    };

                    // The version is stored without the leading 'v', so the next run can parse it
                    // directly as a Version.
                    File.WriteAllText(localVersionPath, newVersionJson.ToString(Formatting.Indented));
                    File.Delete(archivePath);
                    Console.WriteLine("Обновление завершено. Запуск приложения...");
                    // The application is started from the same folder, and the method returns
                    // without waiting for a key press.
                    System.Diagnostics.Process.Start(Path.Combine(appFolder, "TestConnectAI.exe"));
                    return;
                }
                else
                {
                    Console.WriteLine("У вас установлена последняя версия.");
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при проверке обновлений: {ex.Message}");
            }

            Console.WriteLine("Нажмите любую клавишу для выхода.");
            Console.ReadKey();
        }

        /// <summary>
        /// The base gets a trailing separator so MakeRelativeUri treats it as a directory; e.g.
        /// base "C:\App" and target "C:\App\Music\a b.mp3" give "Music/a%20b.mp3", which is
        /// unescaped and converted to "Music\a b.mp3".
        /// </summary>
        public static string GetRelativePath(string basePath, string targetPath)
        {
            Uri baseUri = new Uri(basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ?
                                  basePath : basePath + Path.DirectorySeparatorChar);
            Uri targetUri = new Uri(targetPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Files are deleted first, then directories, both matched by relative path with
        /// case-insensitive prefixes. A prefix also keeps longer names, e.g. "Video" keeps
        /// "VideoClips" and "Update_sineris." keeps every file beginning with that name. An
        /// exception only protects top-level paths, since "bin\psycho.db" does not start with
        /// "psycho.db".
        /// </summary>
        public static void DeleteUnnecessaryFiles(string appFolder)
        {
            // Исключения для папок и файлов
            string[] exceptions = { "Video", "Music", "Image", "psycho.db", "version.json",
                    "Update_sineris.exe", "update.zip",
                    // Файлы самой программы обновления: её загруженные библиотеки заняты и не удаляются
                    "Update_sineris.", "Newtonsoft.Json.dll" };

            // Удаляем файлы
            foreach (var file in Directory.GetFiles(appFolder, "*", SearchOption.AllDirectories))
            {
                string relativePath = GetRelativePath(appFolder, file);  // Получаем относительный путь

                // Проверяем, не находится ли файл в папках или файлах-исключениях
                if (Array.Exists(exceptions, exception => relativePath.StartsWith(exception, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;  // Пропускаем файл, если он в исключениях
                }

                File.Delete(file);  // Удаляем файл
            }

            // Удаляем папки
            foreach (var dir in Directory.GetDirectories(appFolder, "*", SearchOption.AllDirectories))
            {
                string relativePath = GetRelativePath(appFolder, dir);  // Получаем относительный путь

                // Проверяем, не находятся ли папки среди указанных исключений или их подкаталоги
                if (Array.Exists(exceptions, exception => relativePath.StartsWith(exception, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;  // Пропускаем папку, если она или её подпапки среди исключений
                }

                // Папка могла быть удалена вместе с родительской
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                Directory.Delete(dir, true);  // Удаляем папку
            }
        }

        /// <summary>
        /// Copies every file from sourceDir into targetDir with the same relative layout. Files
        /// under paths starting with Video, Music or Image (case-sensitive) are skipped, as is
        /// psycho.db (case-insensitive). Existing targets are replaced.
        /// </summary>
        private static void CopyFiles(string sourceDir, string targetDir)
        {
            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Adding 1 skips the separator after sourceDir, so sourceDir must not end with a
                // separator; e.g. "C:\src" and "C:\src\a\b.txt" give "a\b.txt".
                var relativePath = file.Substring(sourceDir.Length + 1);
                var targetPath = Path.Combine(targetDir, relativePath);

                if (!relativePath.StartsWith("Video") &&
                    !relativePath.StartsWith("Music") &&
                    !relativePath.StartsWith("Image") && !relativePath.Equals("psycho.db", StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)); // Создание директорий, если их нет
                    File.Copy(file, targetPath, true);  // Копируем файл с заменой
                }
            }
        }
    }
}
