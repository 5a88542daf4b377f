namespace Obronix.Insider.Services;

/// <param name="Id">guid элемента ленты – по нему узнаём "новее"</param>
public sealed record NewsItem(string Id, string Title, string Link);

/// <summary>
/// Следит за лентой статей: первая проверка через полминуты после запуска, дальше – каждые два часа.
/// Когда первая статья ленты не совпадает с запомненной в настройках, запоминает её и передаёт приложению.
/// </summary>
public sealed class NewsWatcher : IDisposable
{
    /// <summary>адрес ленты</summary>
    private const string Feed = "https://www.portal.example/feeds/insider.php";

    /// <summary>
    /// The feed request bypasses the system proxy, which this app itself switches to a PAC file.
    /// The connection gets 10 s and the whole request 20 s.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    static NewsWatcher()
    {
        // Set once for the shared client, so every feed request carries the app name and version.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ObronixInsider/" + AppInfo.Version);
    }

    private readonly Settings _settings;
    private System.Threading.Timer? _timer;
    private int _busy;

    public NewsWatcher(Settings settings)
    {
        _settings = settings;
    }

    /// <summary>в ленте появилась новая статья</summary>
    public event Action<NewsItem>? NewItem;

    public void Start()
    {
        // The first check runs 30 s after Start, then every 2 h. The task is discarded, so
        // CheckAsync must catch its own errors, and it does.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(),
            null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(2));
    }

    private async Task CheckAsync()
    {
        // If a previous check is still running, this tick is skipped instead of overlapping it.
        if (Interlocked.Exchange(ref _busy, 1) == 1) { return; }
        try
        {
            var items = await FetchAsync();
            // An empty feed leaves the stored id untouched and shows nothing.
            if (items.Count == 0) { return; }
            var newest = items[0];
            if (string.IsNullOrEmpty(_settings.LastNewsId))
            {
                // первый запуск: запоминаем ленту, уведомлений не показываем – иначе сразу приходит уведомление
                _settings.LastNewsId = newest.Id;
                _settings.Save();
                return;
            }
            // Only the top item is compared. Any change of its id counts as new, even if an older
            // article moves back to the top.
            if (newest.Id == _settings.LastNewsId) { return; }
            _settings.LastNewsId = newest.Id;
            _settings.Save();
            Log.Info("новая статья в ленте: " + newest.Title);
            NewItem?.Invoke(newest);
        }
        catch (Exception ex)
        {
            Log.Error("лента obronix.insider", ex);
        }
        finally
        {
            // The flag is released in finally, so one failed check does not block all later ones.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>прочитать ленту: пункты по порядку (новые сверху); ошибка – исключение, не пустой список</summary>
    public static async Task<List<NewsItem>> FetchAsync()
    {
        // The feed is read as bytes so the encoding can be chosen from the prolog, not guessed by
        // HttpClient.
        var bytes = await Http.GetByteArrayAsync(Feed);
        // кодировку берём из пролога XML, декодируем сами, а пролог перед разбором убираем
        var head = System.Text.RegularExpressions.Regex.Match(
            System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 200)),
            "encoding=[\"']([^\"']+)[\"']");
        // Only the first 200 bytes are scanned, as ASCII. No declaration means UTF-8, and an
        // unknown encoding name also falls back to UTF-8.
        var encoding = head.Success ? head.Groups[1].Value : "utf-8";
        System.Text.Encoding enc;
        try { enc = System.Text.Encoding.GetEncoding(encoding); }
        catch { enc = System.Text.Encoding.UTF8; }
        // The declaration is stripped because the text is already decoded, so the parser never
        // sees an encoding that no longer matches it.
        var text = System.Text.RegularExpressions.Regex.Replace(enc.GetString(bytes),
            "^\\s*<\\?xml[^>]*\\?>", "");
        return System.Xml.Linq.XDocument.Parse(text).Descendants("item").Select(i =>
        {
            var title = (string?)i.Element("title") ?? "Новая статья";
            // если гуида нет – вместо него берётся ссылка на статью
            var link = FixLink((string?)i.Element("link") ?? "https://www.portal.example/");
            // The id is trimmed, so whitespace differences in the feed do not look like a new
            // article.
            var id = ((string?)i.Element("guid") ?? link).Trim();
            return new NewsItem(id, System.Net.WebUtility.HtmlDecode(title.Trim()), link);
        }).ToList();
    }

    /// <summary>относительный адрес статьи ("../assemblies/…") – к адресу сайта; полный адрес – как есть</summary>
    private static string FixLink(string link)
    {
        link = link.Trim();
        if (link.StartsWith("../")) { return "https://www.portal.example/" + link[3..]; }
        if (link.StartsWith("/")) { return "https://www.portal.example" + link; }
        // A bare "a.htm" gets the site root prefixed. Anything starting with "http" in any case is
        // kept as is.
        if (!link.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { return "https://www.portal.example/" + link; }
        return link;
    }

    public void Dispose()
    {
        // Safe to call twice, and before Start.
        _timer?.Dispose();
        _timer = null;
    }
}
