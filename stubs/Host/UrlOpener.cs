// Stand-in for the system shell's opening of a URL (Process.Start("http://...")). On Windows the shell hands a URL to
// the browser; Mono 6.8 on Linux means to hand it to xdg-open, but its fallback gives up even when it finds xdg-open.
// The host stand-in therefore hands a URL given to Process.Start to the xdg-open on PATH itself (patched in with
// Harmony when the runner starts); every other Process.Start is left as it is.
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;

static class UrlOpener
{
    public static void Install()
    {
        var shellExecute = typeof(Process).GetMethod("StartWithShellExecuteEx", BindingFlags.NonPublic | BindingFlags.Instance);
        new Harmony("host.urlopener").Patch(shellExecute, prefix: new HarmonyMethod(typeof(UrlOpener), nameof(Open)));
    }

    /// <summary>Starts xdg-open with the URL instead of the shell; false skips Mono's own attempt.</summary>
    static bool Open(ProcessStartInfo startInfo, ref bool __result)
    {
        if (!startInfo.FileName.Contains("://")) return true;
        Process.Start(new ProcessStartInfo("xdg-open", "\"" + startInfo.FileName + "\"") { UseShellExecute = false })?.WaitForExit();
        __result = true;
        return false;
    }
}
