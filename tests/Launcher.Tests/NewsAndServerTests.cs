using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Spinlock.Launcher;
using Spinlock.Net.Bridge;

namespace Spinlock.Tests;

public class NewsAndServerTests
{
    static string Listing(params object[] items) => JsonSerializer.Serialize(new { items });

    [Fact]
    public void ParseKeepsTheListingWithinItsBounds()
    {
        var items = new List<object> { new { body = "untitled" }, new { title = new string('t', 130), image = "../secret.png", youtube = "not-an-id" },
            new { title = "Video", image = "images/banner.png", youtube = "dQw4w9WgXcQ", tag = "PATCH" } };
        items.AddRange(Enumerable.Range(0, 40).Select(i => new { title = "News " + i }));
        var news = NewsFeed.Parse(Encoding.UTF8.GetBytes(Listing([.. items])))!;

        Assert.Equal(30, news.Items.Count);
        var clipped = news.Items[0];
        Assert.Equal(new string('t', 120) + "…", clipped.Title);
        Assert.Null(clipped.Image);
        Assert.Null(clipped.Youtube);
        var video = news.Items[1];
        Assert.Equal(("images/banner.png", "dQw4w9WgXcQ", "patch"), (video.Image, video.Youtube, video.Tag));
        Assert.Equal("https://www.youtube.com/watch?v=dQw4w9WgXcQ", NewsFeed.VideoAddress(video)!.ToString());
        Assert.Null(NewsFeed.Parse([]));
    }

    [Fact]
    public async Task FetchCachesTheListingSoItStillShowsOffline()
    {
        var listing = Sandbox.Write(Sandbox.Folder(), "news.json", Listing(new { title = "Patch notes" }));
        Environment.SetEnvironmentVariable("SPINLOCK_NEWS_URL", listing);
        try
        {
            Assert.Equal("Patch notes", (await NewsFeed.FetchAsync())!.Items.Single().Title);
            File.Delete(listing);
            Assert.Null(await NewsFeed.FetchAsync());
            Assert.Equal("Patch notes", NewsFeed.Cached()!.Items.Single().Title);
        }
        finally { Environment.SetEnvironmentVariable("SPINLOCK_NEWS_URL", null); }
    }

    [AvaloniaFact]
    public async Task LoadImageAsyncDecodesOnlyImagesFromTheListingsFolder()
    {
        var root = Sandbox.Folder();
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGPQMrQEAAEdAJUxRMH0AAAAAElFTkSuQmCC");
        File.WriteAllBytes(Path.Combine(root, "outside.png"), png);
        var listing = Sandbox.Write(root, "site/news.json", "{}");
        File.WriteAllBytes(Sandbox.Write(root, "site/images/real.png", ""), png);
        Sandbox.Write(root, "site/images/fake.png", "this is not a picture at all");
        Environment.SetEnvironmentVariable("SPINLOCK_NEWS_URL", listing);
        try
        {
            Assert.NotNull(await NewsFeed.LoadImageAsync(new NewsItem { Image = "images/real.png" }));
            Assert.Null(await NewsFeed.LoadImageAsync(new NewsItem { Image = "images/fake.png" }));
            Assert.Null(await NewsFeed.LoadImageAsync(new NewsItem { Image = "../outside.png" }));
            Assert.Null(await NewsFeed.LoadImageAsync(new NewsItem { Image = "images/missing.png" }));
        }
        finally { Environment.SetEnvironmentVariable("SPINLOCK_NEWS_URL", null); }
    }

    [Fact]
    public void ReadServersTakesTheGameFoldersListAndSkipsBadLines()
    {
        var game = Sandbox.Folder();
        var tampered = ServerLines.Encode("tampered.example").ToCharArray();
        tampered[10] = tampered[10] == 'A' ? 'B' : 'A';
        Sandbox.Write(game, "servers.txt", string.Join('\n', "# the servers", "", "plain.example:8000", "host::9", "host:70000",
            "bare.example", "a:1:2:3", ServerLines.Encode("sealed.example:9000:9100"), new string(tampered)));
        var launcherList = Path.Combine(AppContext.BaseDirectory, "servers.txt");
        File.WriteAllText(launcherList, "launcher.example");
        try
        {
            Assert.Equal([("plain.example", 8000, 8001), ("bare.example", 7979, 7980), ("sealed.example", 9000, 9100)], ServerQuery.ReadServers(game));
            Assert.Equal([("launcher.example", 7979, 7980)], ServerQuery.ReadServers(Sandbox.Folder()));
        }
        finally { File.Delete(launcherList); }
        Assert.Equal([("127.0.0.1", ServerQuery.DefaultPort, ServerQuery.DefaultPort + 1)], ServerQuery.ReadServers(null!));
    }

    [Fact]
    public async Task AskAsyncReadsAnAnswerAndTakesSilenceAsNoStatus()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answering = Task.Run(async () =>
        {
            var question = await server.ReceiveAsync();
            Assert.Equal(512, question.Buffer.Length);
            Assert.StartsWith("SPINLOCK STATUS?", Encoding.ASCII.GetString(question.Buffer));
            await server.SendAsync(Encoding.UTF8.GetBytes("""{"name":"Arena","players":3,"capacity":8,"timeLeft":90.5}"""), question.RemoteEndPoint);
        });
        static int Port(UdpClient peer) => ((IPEndPoint)peer.Client.LocalEndPoint!).Port;
        var answers = await ServerQuery.AskAsync([("127.0.0.1", 1, Port(server)), ("127.0.0.1", 2, Port(silent))], TimeSpan.FromMilliseconds(700));
        await answering;
        Assert.Equal(("Arena", 3, 8, 90.5f), (answers[0].Status.Name, answers[0].Status.Players, answers[0].Status.Capacity, answers[0].Status.TimeLeft));
        Assert.Equal(2, answers[1].Port);
        Assert.Null(answers[1].Status);
    }
}
