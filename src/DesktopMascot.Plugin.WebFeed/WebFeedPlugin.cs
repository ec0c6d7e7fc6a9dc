/*
 * Downloads an RSS or Atom feed over http or https and keeps up to 200 parsed items in memory for
 * lookups by index. Both fetchFeed and check run FetchAsync, which replaces the stored list and
 * returns its count. The getCount, getDate, getNews and getLink functions only read that list, so
 * they see nothing until a fetch succeeds.
 */
using System.Net.Http;
using System.Xml.Linq;
using DesktopMascot.Plugins.Abstractions;

namespace DesktopMascot.Plugin.WebFeed;

/// <summary>
/// 指定した RSS/Atom URL の見出し・URL・日付を取得する。
/// </summary>
public sealed class WebFeedPlugin : IMascotPlugin
{
    public string Name => "web-feed";
    public string DisplayName => "Webフィード";
    public Version Version => new(1, 0);
    public PluginPermissions RequiredPermissions => PluginPermissions.Network;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private sealed record Item(string Title,string Link,string Date); private List<Item> _items=[];
    public IReadOnlyList<PluginFunction> Functions => [new("fetchFeed","RSS/Atom フィードを取得",null,true,FetchAsync),new("check","旧互換: フィードを取得",null,false,FetchAsync),F("getCount",_=>_items.Count.ToString()),F("getDate",p=>At(p).Date),F("getNews",p=>At(p).Title),F("getLink",p=>At(p).Link)];
    public Task InitializeAsync(IPluginContext context,CancellationToken ct)=>Task.CompletedTask;
    public Task DisposeAsync(){_http.Dispose(); return Task.CompletedTask;}
    private async Task<string> FetchAsync(string input, CancellationToken ct)
    {
        // Whitespace and surrounding double quotes are stripped first, so a quoted URL is
        // accepted; relative URLs and other schemes are rejected.
        if (!Uri.TryCreate(input.Trim().Trim('"'), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("RSS URL は http/https のみ指定できます");
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Only a declared Content-Length is checked; when the header is absent the comparison is
        // false and the body is read regardless.
        if (response.Content.Headers.ContentLength > 2_000_000)
            throw new InvalidDataException("フィードが 2 MB を超えています");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var doc = await XDocument.LoadAsync(stream, LoadOptions.None, ct);
        // Take(200) stops the lazy Parse enumeration after 200 items.
        _items = Parse(doc).Take(200).ToList();
        return _items.Count.ToString();
    }
    private static IEnumerable<Item> Parse(XDocument document)
    {
        var rss = document.Descendants().Where(x => x.Name.LocalName == "item");
        foreach (var item in rss) yield return new(Value(item,"title"),Value(item,"link"),Value(item,"pubDate"));
        // Atom entries are read only when no RSS item exists anywhere in the document.
        if (rss.Any()) yield break;
        foreach (var entry in document.Descendants().Where(x => x.Name.LocalName == "entry"))
            yield return new(Value(entry,"title"),entry.Elements().FirstOrDefault(x=>x.Name.LocalName=="link")?.Attribute("href")?.Value??Value(entry,"link"),Value(entry,"updated"));
    }
    /// <summary>
    /// Indices are zero-based: with 5 items, "4" returns the last, while "5", "-1" or "x" throw.
    /// </summary>
    private Item At(string value){if(!int.TryParse(value,out int i)||i<0||i>=_items.Count) throw new IndexOutOfRangeException("記事番号が範囲外です"); return _items[i];}
    private static string Value(XElement parent,string name)=>parent.Elements().FirstOrDefault(x=>x.Name.LocalName==name)?.Value??"";
    private static PluginFunction F(string name,Func<string,string> action)=>new(name,"取得済み記事の "+name,null,true,(p,_)=>Task.FromResult(action(p)));
}
