// Stand-in for the Wmt server that TalleDex calls: an ASP.NET Core minimal API on the loopback address
// that src/Wmt.json names, seeded from data.json, its accounts and tokens kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WmtServer;

public class Program
{
    public static void Main()
    {
        Create().Run();
    }

    public static WebApplication Create()
    {
        var data = Read("data.json");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(Read("Wmt.json")["BaseAddress"]!.GetValue<string>());
        var app = builder.Build();
        var enterprise = data["enterprise"]!;
        var enterpriseId = enterprise["id"]!.GetValue<int>();
        var accounts = data["accounts"]!.AsArray().Select(account => account!.AsObject()).ToList();
        var tokens = new Dictionary<JsonObject, (string Access, string Refresh)>();

        JsonObject? Authorize(HttpRequest request)
        {
            var access = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            return tokens.FirstOrDefault(pair => pair.Value.Access == access).Key;
        }

        IResult Issue(JsonObject account)
        {
            var pair = (Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            tokens[account] = pair;
            return Results.Ok(new { accessToken = pair.Item1, refreshToken = pair.Item2 });
        }

        app.MapGet("/enterprises", (string name) =>
            name == enterprise["name"]!.GetValue<string>() ? Results.Ok(enterpriseId) : Fail("企业不存在"));
        app.MapPost("/login", (JsonObject body) =>
        {
            lock (tokens)
            {
                var account = accounts.FirstOrDefault(item => item["account"]!.GetValue<string>() == body["account"]?.GetValue<string>());
                if (body["tid"]?.GetValue<int>() != enterpriseId || account == null)
                {
                    return Fail("账号不存在");
                }
                return account["password"]!.GetValue<string>() == body["password"]?.GetValue<string>() ? Issue(account) : Fail("密码错误");
            }
        });
        app.MapGet("/user", (int tid, HttpRequest request) =>
        {
            lock (tokens)
            {
                var account = Authorize(request);
                return account == null || tid != enterpriseId ? Expired() : Results.Ok(new { name = account["name"]!.GetValue<string>() });
            }
        });
        app.MapGet("/node", (HttpRequest request) =>
        {
            lock (tokens)
            {
                return Authorize(request) == null ? Expired() : Results.Ok(Encrypt(data["node"]!.ToJsonString()));
            }
        });
        app.MapGet("/rule", (HttpRequest request) =>
        {
            lock (tokens)
            {
                return Authorize(request) == null ? Expired() : Results.Ok(new { content = data["rule"]!.GetValue<string>() });
            }
        });
        app.MapPost("/refresh", (JsonObject body, HttpRequest request) =>
        {
            lock (tokens)
            {
                var account = Authorize(request);
                if (account == null || body["tid"]?.GetValue<int>() != enterpriseId || tokens[account].Refresh != body["refreshToken"]?.GetValue<string>())
                {
                    return Expired();
                }
                return Issue(account);
            }
        });
        app.MapPost("/password", (JsonObject body, HttpRequest request) =>
        {
            lock (tokens)
            {
                var account = Authorize(request);
                var newPassword = body["newPassword"]?.GetValue<string>();
                if (account == null)
                {
                    return Expired();
                }
                if (account["password"]!.GetValue<string>() != body["originalPassword"]?.GetValue<string>())
                {
                    return Fail("原密码错误");
                }
                if (string.IsNullOrEmpty(newPassword))
                {
                    return Fail("新密码不能为空");
                }
                if (newPassword != body["confirmationPassword"]?.GetValue<string>())
                {
                    return Fail("两次输入的密码不一致");
                }
                account["password"] = newPassword;
                return Results.Ok(new { });
            }
        });
        return app;
    }

    private static JsonNode Read(string name)
    {
        return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)))!;
    }

    private static IResult Fail(string message)
    {
        return Results.BadRequest(new { message });
    }

    private static IResult Expired()
    {
        return Results.Json(new { message = "登录已失效" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    // The node travels as TalleDex's MainWindowViewModel.Decrypt reads it: AES-CBC, PKCS7, base64.
    private static string Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B");
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes("YOUR_AES_IV_16BY")));
    }
}
