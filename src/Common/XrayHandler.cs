/*
 * Launches the xray executable from the program folder with "-c stdin:", writes the config to its
 * standard input and keeps the process in a static field. Stop kills that process, waits for it to
 * exit and disposes it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TalleDex.Common;

/// <summary>
/// Runs the xray program beside TalleDex, its config written to its standard input.
/// </summary>
public static class XrayHandler
{
    private static Process? process;

    public static void Start(string config)
    {
        process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "xray"), "-c stdin:")
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        process.StandardInput.Write(config);
        process.StandardInput.Close();
    }

    public static void Stop()
    {
        // Stop before any Start, or a second Stop, does nothing.
        if (process == null)
        {
            return;
        }
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        process = null;
    }
}
