/*
 * Turns the current user's system proxy on or off by writing ProxyEnable, and ProxyServer when an
 * address is given, under the Internet Settings registry key. It then sends WinINet a
 * settings-changed notice followed by a refresh, so the new value is taken up.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TalleDex.Common;

/// <summary>
/// Sets the current user's Windows proxy (Internet Settings) and tells WinINet that it changed.
/// </summary>
public static class GlobalProxyHandler
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    public static void SetGlobalProxy(string address)
    {
        Apply(address, 1);
    }

    public static void CancelGlobalProxy()
    {
        // No address is passed, so the last ProxyServer value stays in the registry and only
        // ProxyEnable drops to 0.
        Apply(null, 0);
    }

    private static void Apply(string? address, int enable)
    {
        // Opened writable; if the key were missing, the null-forgiving result would make the next
        // SetValue throw.
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettings, true)!;
        if (address != null)
        {
            key.SetValue("ProxyServer", address);
        }
        key.SetValue("ProxyEnable", enable);
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int bufferLength);
}
