/*
 * Starts the WmtServer program in-process once for the class and drives WmtService against it.
 * Each test first resolves the enterprise id and logs in, then checks a reply, or an error message
 * and status. The server keeps tokens and passwords in memory across tests. xUnit runs the tests
 * of one class one at a time, and these tests rely on that, because each alice login replaces the
 * token pair that another test holds.
 */
using System.Net;
using TalleDex.Models;
using TalleDex.Services;

namespace TalleDex.Tests;

public class WmtServiceTests
{
    /// <summary>
    /// Being static, the server starts once, when the class is first used; every test awaits this
    /// same task.
    /// </summary>
    private static readonly Task Server = WmtServer.Program.Create().StartAsync();

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own WmtService aimed at the
    /// address in Wmt.json.
    /// </summary>
    private readonly WmtService service = new();

    private async Task<(int Tid, WmtLoginResponse Session)> Login(string account, string password)
    {
        await Server;
        var tid = await service.GetIdByName("塔勒科技");
        return (tid, await service.Login(tid, account, password));
    }

    [Fact]
    public async Task Login_GivesTheUser_AndRefusesWrongNames()
    {
        var (tid, session) = await Login("alice", "alice123");
        Assert.Equal("张丽", (await service.GetUser(tid, session.AccessToken)).Name);
        // The message checked is the server's message field, which Send passes through.
        Assert.Equal("密码错误", (await Assert.ThrowsAsync<HttpRequestException>(() => service.Login(tid, "alice", "wrong"))).Message);
        Assert.Equal("账号不存在", (await Assert.ThrowsAsync<HttpRequestException>(() => service.Login(tid, "nobody", "alice123"))).Message);
        Assert.Equal("企业不存在", (await Assert.ThrowsAsync<HttpRequestException>(() => service.GetIdByName("无此企业"))).Message);
    }

    [Fact]
    public async Task SecondLogin_EndsTheFirstSession()
    {
        var (tid, first) = await Login("alice", "alice123");
        var (_, second) = await Login("alice", "alice123");
        // The second login replaced alice's pair, so the first access token no longer matches and
        // the call gets 401 with the expired message.
        var ended = await Assert.ThrowsAsync<HttpRequestException>(() => service.GetUser(tid, first.AccessToken));
        Assert.Equal(("登录已失效", HttpStatusCode.Unauthorized), (ended.Message, ended.StatusCode));
        Assert.Equal("张丽", (await service.GetUser(tid, second.AccessToken)).Name);
    }

    [Fact]
    public async Task RefreshToken_ReplacesThePair()
    {
        var (tid, session) = await Login("alice", "alice123");
        var refreshed = await service.RefreshToken(tid, session.AccessToken, session.RefreshToken);
        Assert.Equal("张丽", (await service.GetUser(tid, refreshed.AccessToken)).Name);
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetUser(tid, session.AccessToken));
        // This call sends the new access token, so only the stale refresh token can cause the
        // rejection.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.RefreshToken(tid, refreshed.AccessToken, session.RefreshToken));
    }

    [Fact]
    public async Task ModifyPassword_ChecksEachField_ThenTheNewPasswordLogsIn()
    {
        var (tid, session) = await Login("bob", "bob123");
        // Each bad request differs from the good one in a single field, so each message shows
        // which check fired, and a failed check leaves the password at bob123.
        Assert.Equal("原密码错误", (await Assert.ThrowsAsync<HttpRequestException>(() => service.ModifyPassword("wrong", "new123", "new123", session.AccessToken))).Message);
        Assert.Equal("新密码不能为空", (await Assert.ThrowsAsync<HttpRequestException>(() => service.ModifyPassword("bob123", "", "", session.AccessToken))).Message);
        Assert.Equal("两次输入的密码不一致", (await Assert.ThrowsAsync<HttpRequestException>(() => service.ModifyPassword("bob123", "new123", "new124", session.AccessToken))).Message);
        // The new password lasts as long as the server process; no other test here logs in as bob.
        await service.ModifyPassword("bob123", "new123", "new123", session.AccessToken);
        var (_, renewed) = await Login("bob", "new123");
        Assert.Equal("王博", (await service.GetUser(tid, renewed.AccessToken)).Name);
    }
}
