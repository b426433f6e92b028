/*
 * Runs the main window: it signs a user in through WmtService, keeps the session alive, and
 * switches an Xray-based proxy on and off. Login resolves the enterprise name to an id, signs in
 * and loads the user, then stores tid and session for every later call, and starts two background
 * loops: one refreshes the token and one checks that it is still valid. Connect fetches an
 * encrypted server node and a routing rule, patches them into Proxy.json, then starts Xray and the
 * system proxy. Disconnect and Logout undo this. Login details persist as JSON under local
 * application data, with the password protected by DPAPI.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalleDex.Common;
using TalleDex.Models;
using TalleDex.Services;

namespace TalleDex.ViewModels;

public class MainWindowViewModel : BindableBase
{
    private static readonly string SettingDirectoryName = "Settings";
    private static readonly string LoginSettingName = "Login";
    private static readonly Regex IpRegex = new(@"^((2((5[0-5])|([0-4]\d)))|([0-1]?\d{1,2}))(\.((2((5[0-5])|([0-4]\d)))|([0-1]?\d{1,2}))){3}$");

    private readonly IContainerProvider containerProvider;
    private readonly IDialogService dialogService;
    private readonly WmtService wmtService;

    private string? enterpriseName;
    private string? account;
    private string password = string.Empty;
    private bool passwordRemembered;

    /// <summary>
    /// Enterprise id from GetIdByName; every token call after login sends it together with session.
    /// </summary>
    private int tid;
    /// <summary>
    /// Replaced every five minutes by RefreshAccessToken and set to null by Logout; the other calls
    /// read its AccessToken.
    /// </summary>
    private WmtLoginResponse? session;
    private User? currentUser;
    private bool menusOpened;

    /// <summary>
    /// Cancelling either source ends its background loop, because Task.Delay throws inside that
    /// loop.
    /// </summary>
    private CancellationTokenSource? tokenCheckCancellationSource;
    private CancellationTokenSource? tokenRefreshCancellationSource;

    private string startTip = "点击连接";
    private bool isLoadingMaskDisplay;
    private Visibility startVisibility;
    private Visibility stopVisibility = Visibility.Collapsed;
    /// <summary>
    /// Completion source of the tip or confirmation dialog currently open; a new tip cancels it, so
    /// at most one stays pending.
    /// </summary>
    private TaskCompletionSource<bool>? tipTaskSource;

    public MainWindowViewModel(IContainerProvider containerProvider, IDialogService dialogService)
    {
        this.containerProvider = containerProvider;
        this.dialogService = dialogService;
        wmtService = new WmtService();
        // Restores a remembered login. If DPAPI cannot unprotect the password, for example under
        // another Windows user, Password stays empty while PasswordRemembered is still set.
        var loginSetting = Load(LoginSettingName);
        if (loginSetting != null)
        {
            var ls = JsonSerializer.Deserialize<LoginSetting>(loginSetting);
            enterpriseName = ls.EnterpriseName;
            account = ls.Account;
            try
            {
                password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ls.Password), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
            }
            passwordRemembered = true;
        }
    }

    public string? EnterpriseName
    {
        get => enterpriseName;
        set => SetProperty(ref enterpriseName, value);
    }

    public string? Account
    {
        get => account;
        set => SetProperty(ref account, value);
    }

    public string Password
    {
        get => password;
        set => SetProperty(ref password, value);
    }

    public bool PasswordRemembered
    {
        get => passwordRemembered;
        set => SetProperty(ref passwordRemembered, value);
    }

    public User? CurrentUser
    {
        get => currentUser;
        set => SetProperty(ref currentUser, value);
    }

    public bool MenusOpened
    {
        get => menusOpened;
        set => SetProperty(ref menusOpened, value);
    }

    public string StartTip
    {
        get => startTip;
        set => SetProperty(ref startTip, value);
    }

    public bool IsLoadingMaskDisplay
    {
        get => isLoadingMaskDisplay;
        set => SetProperty(ref isLoadingMaskDisplay, value);
    }

    public Visibility StartVisibility
    {
        get => startVisibility;
        set => SetProperty(ref startVisibility, value);
    }

    public Visibility StopVisibility
    {
        get => stopVisibility;
        set => SetProperty(ref stopVisibility, value);
    }

    /// <summary>
    /// Each get builds a fresh command whose lambda starts the async method without awaiting it.
    /// </summary>
    public DelegateCommand LoginCommand => new(() => Login());

    public DelegateCommand LogoutCommand => new(() => Logout());

    public DelegateCommand ConnectCommand => new(() => Connect());

    public DelegateCommand DisconnectCommand => new(() => Disconnect());

    public DelegateCommand OpenMenusCommand => new(() => OpenMenus());

    public DelegateCommand ShowPasswordDialogCommand => new(() => ShowPasswordDialog());

    private void OpenMenus()
    {
        MenusOpened = true;
    }

    /// <summary>
    /// Returns null when the file is absent. Only Read paths are used here, so loading never
    /// creates directories.
    /// </summary>
    private static JsonNode? Load(string name)
    {
        var path = GenerateReadSettingName(name);
        if (!File.Exists(path))
        {
            return null;
        }
        var bytes = File.ReadAllBytes(path);
        return JsonNode.Parse(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark and replaces any existing file;
    /// GenerateWriteSettingName creates the folders first.
    /// </summary>
    private static void Save<T>(string name, T value)
    {
        var json = JsonSerializer.Serialize(value);
        var utf8NoBom = new UTF8Encoding(false);
        var bytes = utf8NoBom.GetBytes(json);
        File.WriteAllBytes(GenerateWriteSettingName(name), bytes);
    }

    private static void Delete(string name)
    {
        var path = GenerateReadSettingName(name);
        if (!File.Exists(path))
        {
            return;
        }
        File.Delete(path);
    }

    /// <summary>
    /// Builds LocalApplicationData\&lt;assembly name&gt;\Settings\&lt;name&gt;.json without
    /// touching the disk.
    /// </summary>
    private static string GenerateReadSettingName(string name)
    {
        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), assemblyName, SettingDirectoryName, $"{name}.json");
    }

    private static string GenerateWriteSettingName(string name)
    {
        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), assemblyName);
        CreateDirectory(directory);
        var settingDirectory = Path.Combine(directory, SettingDirectoryName);
        CreateDirectory(settingDirectory);
        return Path.Combine(settingDirectory, $"{name}.json");
    }

    private static void CreateDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Does nothing unless all three fields are non-empty. The three calls run in order, because
    /// the login needs tid and GetUser needs both tid and the token.
    /// </summary>
    private async Task Login()
    {
        if (string.IsNullOrEmpty(enterpriseName) || string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
        {
            return;
        }
        // Results go into locals so the fields change only when all three calls succeed. A failure
        // shows a warning and leaves the previous state as it was.
        var tid = 0;
        WmtLoginResponse? session = null;
        User? user = null;
        try
        {
            tid = await wmtService.GetIdByName(enterpriseName!);
            session = await wmtService.Login(tid, account!, password);
            user = await wmtService.GetUser(tid, session.AccessToken);
        }
        catch (Exception ex)
        {
            await ShowWarningTip(ex.Message);
            return;
        }
        this.tid = tid;
        this.session = session;
        CurrentUser = user;
        if (passwordRemembered)
        {
            // The password is protected with CurrentUser scope and then Base64-encoded, which the
            // constructor reverses.
            Save(LoginSettingName, new LoginSetting { EnterpriseName = enterpriseName, Account = account, Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)) });
        }
        else
        {
            // Without remembering, the stored file and the bound input fields are cleared once
            // login succeeds.
            Delete(LoginSettingName);
            EnterpriseName = null;
            Account = null;
            Password = string.Empty;
        }

        tokenCheckCancellationSource = new CancellationTokenSource();
        _ = CheckAccessToken(tokenCheckCancellationSource.Token);
        tokenRefreshCancellationSource = new CancellationTokenSource();
        _ = RefreshAccessToken(tokenRefreshCancellationSource.Token);
    }

    /// <summary>
    /// Disconnect runs first, while session still exists. Cancelling the sources stops the refresh
    /// and check loops, whose delays then throw.
    /// </summary>
    private async Task Logout()
    {
        await Disconnect();
        CurrentUser = null;
        session = null;
        if (tokenCheckCancellationSource != null)
        {
            tokenCheckCancellationSource.Cancel();
            tokenCheckCancellationSource = null;
        }
        if (tokenRefreshCancellationSource != null)
        {
            tokenRefreshCancellationSource.Cancel();
            tokenRefreshCancellationSource = null;
        }
        MenusOpened = false;
    }

    private async Task Connect()
    {
        // StartTip doubles as a busy flag, so a second click during a connect returns at once.
        if (StartTip == "正在连接")
        {
            return;
        }
        StartTip = "正在连接";
        try
        {
            // The node arrives as Base64 AES ciphertext. Its decrypted JSON uses
            // underscore-separated lowercase keys, which GenericSerializer maps onto ServerNode.
            var serverEncrypt = await wmtService.GetNode(session!.AccessToken);
            var serverJson = Decrypt(serverEncrypt);
            var server = GenericSerializer.Deserialize<ServerNode>(serverJson)!;
            var rule = await wmtService.GetRule(session!.AccessToken);
            StartProxy(server, rule);
        }
        catch (Exception ex)
        {
            await ShowWarningTip(ex.Message);
            return;
        }
        finally
        {
            // Runs on success and on failure. The visibility switch below runs only on success,
            // because the catch block returns.
            StartTip = "点击连接";
        }
        StartVisibility = Visibility.Collapsed;
        StopVisibility = Visibility.Visible;
    }

    private async Task Disconnect()
    {
        // Acts only while the stop button is shown, so calling it from Logout when nothing is
        // connected is a no-op.
        if (stopVisibility != Visibility.Visible)
        {
            return;
        }
        try
        {
            // The system proxy is removed before Xray stops. If either step throws, the buttons
            // keep the connected state.
            GlobalProxyHandler.CancelGlobalProxy();
            XrayHandler.Stop();
        }
        catch (Exception ex)
        {
            await ShowWarningTip(ex.Message);
            return;
        }
        StartVisibility = Visibility.Visible;
        StopVisibility = Visibility.Collapsed;
    }

    public Task ModifyPassword(string originalPassword, string newPassword, string confirmationPassword)
    {
        return wmtService.ModifyPassword(originalPassword, newPassword, confirmationPassword, session!.AccessToken);
    }

    /// <summary>
    /// Proxy.json is read from the working directory as a template. The first outbound becomes
    /// shadowsocks with the fetched server appended, and the lines of the rule content are routed
    /// to the direct outbound.
    /// </summary>
    private void StartProxy(ServerNode server, RuleResponse rule)
    {
        var node = JsonNode.Parse(File.ReadAllText("Proxy.json"))!;
        var outbound = node["outbounds"]![0]!;
        outbound["protocol"] = "shadowsocks";
        outbound["settings"]!["servers"]!.AsArray().Add(new JsonObject
        {
            { "address", server.IpAddress },
            { "port", server.Port },
            { "method", "aes-256-gcm" },
            { "password", server.Password },
            { "uot", true },
            { "UoTVersion", 2 },
            { "level", 0 }
        });
        var rules = node["routing"]!["rules"]!.AsArray();
        var scopes = rule.Content.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var ips = new List<string>();
        var domains = new List<string>();
        foreach (var scope in scopes)
        {
            var list = IpRegex.IsMatch(scope) ? ips : domains;
            list.Add(scope);
        }
        // Both inserts go to index 0, so the IP rule (inserted last) comes first, then the domain
        // rule, then the template's own rules.
        if (domains.Count > 0)
        {
            rules.Insert(0, new JsonObject { { "type", "field" }, { "outboundTag", "direct" }, { "domain", new JsonArray(domains.ToArray().ConvertAll<string, JsonValue>(item => JsonValue.Create(item))) } });
        }
        if (ips.Count > 0)
        {
            rules.Insert(0, new JsonObject { { "type", "field" }, { "outboundTag", "direct" }, { "ip", new JsonArray(ips.ToArray().ConvertAll<string, JsonValue>(item => JsonValue.Create(item))) } });
        }
        // The node's two DNS servers are appended after any servers already in the template.
        var servers = node["dns"]!["servers"]!.AsArray();
        servers.Add(server.Dns1);
        servers.Add(server.Dns2);

        XrayHandler.Start(node.ToJsonString());
        // The system proxy is set only after Xray has started with the patched config.
        GlobalProxyHandler.SetGlobalProxy("127.0.0.1:11009");
    }

    class ServerNode
    {
        public string Password { get; set; } = null!;

        public int Port { get; set; }

        public string Dns2 { get; set; } = null!;

        public string Dns1 { get; set; } = null!;

        public string IpAddress { get; set; } = null!;

        public int ApiPort { get; set; }

        public string Username { get; set; } = null!;
    }

    /// <summary>
    /// Base64 decoding, then AES-CBC with PKCS7 padding using CreateAes's fixed key and IV, then
    /// UTF-8 decoding without a BOM.
    /// </summary>
    private string Decrypt(string encryptedText)
    {
        var buffer = Convert.FromBase64String(encryptedText);
        var utf8NoBom = new UTF8Encoding(false);
        using var aes = CreateAes(utf8NoBom);
        using var transform = aes.CreateDecryptor();
        var bs = transform.TransformFinalBlock(buffer, 0, buffer.Length);
        return utf8NoBom.GetString(bs);
    }

    /// <summary>
    /// Key and IV are the UTF-8 bytes of the literals, so each literal must encode to exactly 16
    /// bytes for AES-128.
    /// </summary>
    private static Aes CreateAes(Encoding encoding)
    {
        var aes = Aes.Create();
        aes.Key = encoding.GetBytes("YOUR_AES_KEY_16B");
        aes.IV = encoding.GetBytes("YOUR_AES_IV_16BY");
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    /// <summary>
    /// Every five minutes it trades the current tokens for a new session. A failed refresh is
    /// ignored and the old session stays. Cancellation throws from Task.Delay outside the try,
    /// which ends the loop.
    /// </summary>
    private async Task RefreshAccessToken(CancellationToken token)
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(5), token);
            try
            {
                session = await wmtService.RefreshToken(tid, session!.AccessToken, session!.RefreshToken);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Every ten seconds it calls GetUser as a probe. A 401 means the token was revoked, so the
    /// user is logged out and told the account signed in elsewhere; other errors are ignored.
    /// </summary>
    private async Task CheckAccessToken(CancellationToken token)
    {
        while (true)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), token);
                try
                {
                    await wmtService.GetUser(tid, session!.AccessToken);
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logout();
                    _ = ShowTip("账号在其它位置登录");
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Resolves true only when the dialog closes with OK, and false for any other result.
    /// </summary>
    public Task<bool> Confirm(string message, string? title = null)
    {
        // A tip still pending is cancelled, so an awaiting caller gets a TaskCanceledException
        // rather than a result.
        tipTaskSource?.SetCanceled();
        var source = tipTaskSource = new TaskCompletionSource<bool>();
        var dialogParameters = new DialogParameters
        {
            { "IsSuccess", false },
            { "Title", title },
            { "Message", message },
            { "IsConfirmation", true }
        };
        dialogService.ShowDialog("TipDialogView", dialogParameters, dr =>
        {
            // TrySetResult is used because the source may already have been cancelled by a newer
            // tip.
            source.TrySetResult(dr.Result == ButtonResult.OK);
            tipTaskSource = null;
        });
        return source.Task;
    }

    /// <summary>
    /// Always resolves false once the dialog closes; callers await it only to know when the user
    /// dismissed it.
    /// </summary>
    public Task ShowTip(string message, string? title = null, bool isSuccess = false)
    {
        tipTaskSource?.SetCanceled();
        var source = tipTaskSource = new TaskCompletionSource<bool>();
        var dialogParameters = new DialogParameters
        {
            { "IsSuccess", isSuccess },
            { "Title", title },
            { "Message", message },
            { "IsConfirmation", false }
        };
        dialogService.ShowDialog("TipDialogView", dialogParameters, dr =>
        {
            source.TrySetResult(false);
            tipTaskSource = null;
        });
        return source.Task;
    }

    public Task ShowWarningTip(string message, string? title = null)
    {
        return ShowTip(message, title);
    }

    public Task ShowSuccessTip(string message, string? title = null)
    {
        return ShowTip(message, title, true);
    }

    private void ShowPasswordDialog()
    {
        var dialogParameters = new DialogParameters();
        dialogService.ShowDialog("PasswordDialogView", dialogParameters, dr =>
        {
        });
    }

    class GenericSerializer
    {
        /// <summary>
        /// Built once in the static constructor and shared by all calls.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultOptions;

        static GenericSerializer()
        {
            var namingPolicy = new GenericJsonNamingPolicy();
            // The same policy renames both properties and dictionary keys. The relaxed encoder
            // writes non-ASCII text such as Chinese unescaped.
            DefaultOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = namingPolicy,
                DictionaryKeyPolicy = namingPolicy,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
        }

        public static string Serialize(object content)
        {
            return JsonSerializer.Serialize(content, DefaultOptions);
        }

        public static T? Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, DefaultOptions);
        }
    }

    /// <summary>
    /// Turns PascalCase into lowercase words joined by underscores: "IpAddress" gives "ip_address",
    /// "Dns1" gives "dns1", "HTTPServer" gives "http_server".
    /// </summary>
    class GenericJsonNamingPolicy : JsonNamingPolicy
    {
        /// <summary>
        /// The first branch matches a capital followed by lowercase letters or digits. The second
        /// matches a run of capitals not followed by a lowercase letter, so acronyms stay whole.
        /// </summary>
        private static readonly Regex Reg = new(@"([A-Z][a-z0-9]+)|([A-Z]+(?![a-z]))");

        public override string ConvertName(string name)
        {
            var keys = Reg.Matches(name).ConvertAll(match => match.Value.ToLower());
            // A name with no capital letters, such as "id", yields no matches and is returned
            // unchanged.
            if (keys.Length == 0)
            {
                return name;
            }
            return string.Join('_', keys);
        }
    }
}
