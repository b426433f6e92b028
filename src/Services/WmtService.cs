/*
 * Sends every server call through the private Send helper: each public method gives an HTTP
 * method, a relative path, an optional bearer token and an optional JSON body. Callers turn the
 * enterprise name into a tid, log in with it for a token pair, then pass the access token to later
 * calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalleDex.Models;

namespace TalleDex.Services;

/// <summary>
/// Calls the Wmt server named by Wmt.json beside the program; a failed call throws the server's message with its status code.
/// </summary>
public class WmtService
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive matching, and numbers that may be read from
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly HttpClient client;

    public WmtService()
    {
        var setting = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Wmt.json")))!;
        // Paths are relative, so the base address needs a trailing slash: a base ending in /api/
        // resolves login to /api/login, while one ending in /api resolves it to /login.
        client = new HttpClient { BaseAddress = new Uri(setting["BaseAddress"]!.GetValue<string>()) };
    }

    public Task<int> GetIdByName(string enterpriseName)
    {
        // Escaping keeps spaces, ampersands or non-ASCII text inside the query value.
        return Send<int>(HttpMethod.Get, $"enterprises?name={Uri.EscapeDataString(enterpriseName)}", null);
    }

    public Task<WmtLoginResponse> Login(int tid, string account, string password)
    {
        return Send<WmtLoginResponse>(HttpMethod.Post, "login", null, new { tid, account, password });
    }

    public Task<User> GetUser(int tid, string accessToken)
    {
        return Send<User>(HttpMethod.Get, $"user?tid={tid}", accessToken);
    }

    public Task<string> GetNode(string accessToken)
    {
        return Send<string>(HttpMethod.Get, "node", accessToken);
    }

    public Task<RuleResponse> GetRule(string accessToken)
    {
        return Send<RuleResponse>(HttpMethod.Get, "rule", accessToken);
    }

    public Task<WmtLoginResponse> RefreshToken(int tid, string accessToken, string refreshToken)
    {
        return Send<WmtLoginResponse>(HttpMethod.Post, "refresh", accessToken, new { tid, refreshToken });
    }

    public Task ModifyPassword(string originalPassword, string newPassword, string confirmationPassword, string accessToken)
    {
        // The success reply is only parsed as a JsonNode and then discarded.
        return Send<JsonNode>(HttpMethod.Post, "password", accessToken, new { originalPassword, newPassword, confirmationPassword });
    }

    private async Task<T> Send<T>(HttpMethod method, string path, string? accessToken, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (accessToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: Options);
        }
        using var response = await client.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The failure body's message field becomes the exception text, falling back to the
            // reason phrase, and the status code goes onto the exception. A body that is not JSON
            // makes JsonNode.Parse throw instead.
            throw new HttpRequestException(JsonNode.Parse(json)?["message"]?.GetValue<string>() ?? response.ReasonPhrase, null, response.StatusCode);
        }
        return JsonSerializer.Deserialize<T>(json, Options)!;
    }
}
