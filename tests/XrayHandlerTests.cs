using System.Net.Sockets;
using System.Text.Json.Nodes;
using TalleDex.Common;

namespace TalleDex.Tests;

public class XrayHandlerTests
{
    private static async Task<bool> ProxyOpen()
    {
        try
        {
            using var client = new TcpClient();
            // A refused connection throws SocketException and counts as closed; any other
            // exception fails the test.
            await client.ConnectAsync("127.0.0.1", 11009);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public async Task Start_OpensTheProxyPort_AndStopClosesIt()
    {
        var node = JsonNode.Parse(File.ReadAllText("Proxy.json"))!;
        var outbound = node["outbounds"]![0]!;
        // The added server, rule and DNS entry only need to be accepted by xray; the test never
        // sends traffic through them.
        outbound["protocol"] = "shadowsocks";
        outbound["settings"]!["servers"]!.AsArray().Add(new JsonObject
        {
            { "address", "127.0.0.1" }, { "port", 18388 }, { "method", "aes-256-gcm" }, { "password", "secret" }, { "uot", true }
        });
        node["routing"]!["rules"]!.AsArray().Add(new JsonObject { { "type", "field" }, { "outboundTag", "direct" }, { "domain", new JsonArray("intranet.example.com") } });
        node["dns"]!["servers"]!.AsArray().Add("127.0.0.1");

        XrayHandler.Start(node.ToJsonString());
        var open = false;
        // Up to 50 tries, 100 ms apart, give xray about five seconds to open the port.
        for (var i = 0; i < 50 && !open; i++)
        {
            await Task.Delay(100);
            open = await ProxyOpen();
        }
        // Stopping before the asserts means a failed check doesn't leave xray running; Stop waits
        // for exit, so the port should be closed at once.
        XrayHandler.Stop();

        Assert.True(open);
        Assert.False(await ProxyOpen());
    }
}
