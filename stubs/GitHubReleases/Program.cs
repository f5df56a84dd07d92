// Заглушка GitHub Releases API: отдаёт релизы одного репозитория из папки --releases
// (<releases>/<тег>/<файлы>), читая её заново на каждый запрос.
var app = WebApplication.Create(args);
string releasesDir = Path.GetFullPath(app.Configuration["releases"] ?? "releases");

// Список релизов, новейший первым по версии тега
app.MapGet("/repos/{owner}/{repo}/releases", (string owner, string repo, HttpRequest request) =>
    Directory.GetDirectories(releasesDir)
        .Select(Path.GetFileName)
        .OrderByDescending(tag => Version.Parse(tag.TrimStart('v')))
        .Select(tag => new
        {
            tag_name = tag,
            assets = Directory.GetFiles(Path.Combine(releasesDir, tag)).Select(Path.GetFileName).Select(name => new
            {
                name,
                browser_download_url = $"{request.Scheme}://{request.Host}/{owner}/{repo}/releases/download/{tag}/{name}"
            })
        }));

// Скачивание файла релиза
app.MapGet("/{owner}/{repo}/releases/download/{tag}/{name}", (string tag, string name) =>
{
    string path = Path.Combine(releasesDir, tag, name);
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
