using System.Text.Json;
using Eto.Forms;
using QuickSet.UI.Panel;
using Xunit;

namespace QuickSet.Tests;

public class DisplayVideoWindowTests
{
    [Fact]
    public void Open_ShowsOneWindowForMuxPlayerAddresses_RefusesOthers_AndCloseReportsIt()
    {
        var reports = new List<JsonElement>();
        using var host = new FloatingVideoWindowHost(new WebView(), (type, json) =>
        {
            Assert.Equal("QUICKSET_VIDEO_STATE", type);
            reports.Add(JsonDocument.Parse(json).RootElement);
        });
        int Windows() => Application.Instance.Windows.Count(w => w.Title == "QuickSet video");
        int before = Windows();

        foreach (var bad in new[] { "http://player.mux.com/a", "https://evil.example/a", "https://player.mux.com:8443/a", "https://u@player.mux.com/a" })
            host.Open(bad, "Intro");
        Assert.All(reports, r => Assert.Equal("Unsupported video address.", r.GetProperty("error").GetString()));
        Assert.Equal(before, Windows());

        reports.Clear();
        host.Open("https://player.mux.com/abc", "Intro");
        host.Open("https://player.mux.com/abc", "Intro");
        Assert.Equal(before + 1, Windows());
        Assert.Equal(2, reports.Count);
        Assert.All(reports, r => Assert.True(r.GetProperty("open").GetBoolean()));

        host.Close();
        Assert.Equal(before, Windows());
        Assert.False(reports[^1].GetProperty("open").GetBoolean());
        Assert.Equal("https://player.mux.com/abc", reports[^1].GetProperty("url").GetString());
    }
}
