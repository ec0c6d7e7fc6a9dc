/*
 * Runs the web-feed plugin against a local HTTP server that serves one RSS and one Atom feed,
 * checking the fetch count, per-item reads and the errors for bad input. Each test starts its own
 * server through Serve and loads a host; the item functions then read what the last successful
 * fetchFeed stored.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static DesktopMascot.Plugins.Tests.PluginHostTests;

namespace DesktopMascot.Plugins.Tests;

public class WebFeedTests
{
    /// <summary>
    /// Keyed by request path; the second RSS item has no pubDate and the Atom entry has a self link
    /// after the alternate one, cases the tests read back.
    /// </summary>
    static readonly Dictionary<string, string> Feeds = new()
    {
        ["/rss"] = """
            <rss version="2.0"><channel><title>t</title>
            <item><title>一つ目</title><link>http://example.test/1</link><pubDate>Mon, 07 Dec 2026 09:00:00 GMT</pubDate></item>
            <item><title>二つ目</title><link>http://example.test/2</link></item>
            </channel></rss>
            """,
        ["/atom"] = """
            <feed xmlns="http://www.w3.org/2005/Atom"><title>t</title>
            <entry><title>エントリ</title><link rel="alternate" href="http://example.test/a"/><link rel="self" href="http://example.test/self"/><updated>2026-12-07T09:00:00Z</updated></entry>
            </feed>
            """,
    };

    /// <summary>
    /// Serves Feeds on a free port of 127.0.0.1, and 404 for any other path.
    /// </summary>
    static HttpListener Serve(out string url)
    {
        // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // Answers requests one at a time; the loop stops asking once the listener is no
                // longer listening.
                var context = await listener.GetContextAsync();
                if (Feeds.TryGetValue(context.Request.Url!.AbsolutePath, out var feed)) context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(feed));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task FetchesRssAndReadsItemsByZeroBasedIndex()
    {
        using var server = Serve(out var url);
        await using var host = await LoadAsync(Root);
        // Spaces and surrounding quotes around the URL are accepted, and the answer is the item
        // count.
        Assert.Equal("2", await Call(host, "web-feed", "fetchFeed", $" \"{url}rss\" "));
        Assert.Equal("2", await Call(host, "web-feed", "getCount"));
        Assert.Equal("一つ目", await Call(host, "web-feed", "getNews", "0"));
        Assert.Equal("Mon, 07 Dec 2026 09:00:00 GMT", await Call(host, "web-feed", "getDate", "0"));
        Assert.Equal("http://example.test/2", await Call(host, "web-feed", "getLink", "1"));
        // An item without pubDate reads as an empty string rather than failing.
        Assert.Equal("", await Call(host, "web-feed", "getDate", "1"));
    }

    [Fact]
    public async Task ReadsAtomEntriesWithTheirHrefLinks()
    {
        using var server = Serve(out var url);
        await using var host = await LoadAsync(Root);
        Assert.Equal("1", await Call(host, "web-feed", "fetchFeed", url + "atom"));
        Assert.Equal("エントリ", await Call(host, "web-feed", "getNews", "0"));
        // Of the two links, the rel="alternate" href is chosen, not the self link.
        Assert.Equal("http://example.test/a", await Call(host, "web-feed", "getLink", "0"));
        Assert.Equal("2026-12-07T09:00:00Z", await Call(host, "web-feed", "getDate", "0"));
    }

    [Fact]
    public async Task RejectsBadInputAndKeepsItemsAfterAFailedFetch()
    {
        using var server = Serve(out var url);
        await using var host = await LoadAsync(Root);
        await Call(host, "web-feed", "fetchFeed", url + "rss");
        Assert.Equal("RSS URL は http/https のみ指定できます", (await Assert.ThrowsAsync<InvalidOperationException>(() => Call(host, "web-feed", "fetchFeed", "file:///etc/passwd"))).Message);
        Assert.Equal("記事番号が範囲外です", (await Assert.ThrowsAsync<IndexOutOfRangeException>(() => Call(host, "web-feed", "getNews", "2"))).Message);
        // The server answers 404 for this path, which surfaces as HttpRequestException; the count
        // after it shows the earlier items survive both failed fetches.
        await Assert.ThrowsAsync<HttpRequestException>(() => Call(host, "web-feed", "fetchFeed", url + "missing"));
        Assert.Equal("2", await Call(host, "web-feed", "getCount"));
    }
}
