/*
 * End-to-end tests start the launcher through a shell stub, poll its server.log with regular
 * expressions to confirm the service, kernel window, hotkeys and watchdog, and check the outside
 * effects. Each Launch deletes the old log before starting, and on dispose ends the kernel
 * processes and then waits for the launcher. RuleTests call the private Pick method through
 * reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program as a user starts it (stubs/start), its log, and the end of what it started.
sealed class Launch : IDisposable
{
    /// <summary>
    /// Climbs four directories from the test binaries to the repository root, where stubs/start and
    /// src live.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string LogFile = Path.Combine(Root, "src/bin/Debug/net48/data/server.log");
    /// <summary>
    /// pgrep and pkill -f match this fragment of the kernel window's command line.
    /// </summary>
    const string KernelMatch = "-- --app=http://127.0.0.1:50325/";
    public readonly Process Launcher;

    public Launch()
    {
        // Without this, WaitFor could match lines left by an earlier run.
        File.Delete(LogFile);
        // exec replaces the shell, so Launcher is the started program itself. Its output is
        // discarded.
        Launcher = Process.Start(new ProcessStartInfo("/bin/sh", "-c 'exec stubs/start >/dev/null 2>&1'")
        { WorkingDirectory = Root, UseShellExecute = false });
    }

    public string WaitFor(string pattern)
    {
        string log = "";
        // 300 polls of 200 ms give about one minute.
        for (int i = 0; i < 300; i++)
        {
            log = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
            Match m = Regex.Match(log, pattern);
            // With a capture group, such as "pid (\d+)", this returns the captured pid. With no
            // group, it returns the whole match (group 0).
            if (m.Success) return m.Groups[m.Groups.Count - 1].Value;
            Thread.Sleep(200);
        }
        // Assert.Fail throws, so null is never returned.
        Assert.Fail("no line /" + pattern + "/ in server.log:\n" + log);
        return null;
    }

    public static string Sh(string command)
    {
        // The command is wrapped in single quotes, so it must not contain one. Reading all output
        // before WaitForExit avoids blocking on a full pipe.
        var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + command + "'") { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    public static bool ServiceAnswers()
    {
        // Any WebException, such as a refused connection, counts as not answering.
        try { new WebClient().DownloadString("http://127.0.0.1:50325/api/status"); return true; }
        catch (WebException) { return false; }
    }

    /// <summary>
    /// -o picks the oldest match. The result is empty if none is running.
    /// </summary>
    public static string KernelPid() { return Sh("pgrep -o -f " + KernelMatch); }

    public void Dispose()
    {
        Sh("pkill -f " + KernelMatch);
        // After 15 s the launcher is killed.
        if (!Launcher.WaitForExit(15000)) Launcher.Kill();
    }
}

public class JobTests
{
    [Fact]
    public void StartsServiceOpensKernelWindowAndClosingEndsAll()
    {
        using (var launch = new Launch())
        {
            launch.WaitFor("WebView2 初始化失败");
            launch.WaitFor("GET / 200");
            Assert.True(Launch.ServiceAnswers());
            // Killing only the kernel window must end both the launcher and the service.
            Launch.Sh("kill " + Launch.KernelPid());
            Assert.True(launch.Launcher.WaitForExit(15000));
            Assert.False(Launch.ServiceAnswers());
        }
    }

    [Fact]
    public void HotkeysReachServiceAndLogItsAnswer()
    {
        using (var launch = new Launch())
        {
            launch.WaitFor("热键注册 Ctrl\\+Alt\\+Z=True  Ctrl\\+Alt\\+S=True  Ctrl\\+Alt\\+A=True");
            launch.WaitFor("GET / 200");
            Launch.Sh("xdotool key ctrl+alt+s");
            launch.WaitFor("切换同步 -> 同步已开启");
            Launch.Sh("xdotool key ctrl+alt+s");
            launch.WaitFor("切换同步 -> 同步已关闭");
            Launch.Sh("xdotool key ctrl+alt+z");
            launch.WaitFor("排列窗口 -> 没有正在运行的环境");
            Launch.Sh("xdotool key ctrl+alt+a");
            // The pid in the translate line must equal the oldest kernel pid.
            Assert.Equal(Launch.KernelPid(), launch.WaitFor("翻译 -> .*pid (\\d+)"));
        }
    }

    [Fact]
    public void WatchdogRestartsDeadService()
    {
        using (var launch = new Launch())
        {
            Launch.Sh("kill -9 " + launch.WaitFor("服务已启动 pid (\\d+)"));
            // [\s\S]* spans newlines, so a later start line must follow the restart note.
            launch.WaitFor("自动重启第 1 次[\\s\\S]*服务已启动 pid");
            Assert.True(Launch.ServiceAnswers());
        }
    }
}

public class RuleTests
{
    static string Pick(string json)
    {
        // Pick is private and static, so reflection is needed to reach it.
        MethodInfo pick = Assembly.Load("Launcher").GetType("Launcher").GetMethod("Pick", BindingFlags.NonPublic | BindingFlags.Static);
        return (string)pick.Invoke(null, new object[] { json, "message", "error" });
    }

    [Fact]
    public void MessageWinsElseErrorIsTaken()
    {
        Assert.Equal("m", Pick("{\"error\":\"e\",\"message\":\"m\"}"));
        Assert.Equal("e", Pick("{\"error\":\"e\"}"));
        // A non-string message is skipped, so error is used.
        Assert.Equal("e", Pick("{\"message\":5,\"error\":\"e\"}"));
        Assert.Null(Pick("{\"message\":5}"));
    }

    [Fact]
    public void EscapesAreUndoneAndEmptyInputGivesNull()
    {
        Assert.Equal("a\"b\n中", Pick("{\"message\":\"a\\\"b\\n\\u4e2d\"}"));
        Assert.Null(Pick(null));
        Assert.Null(Pick(""));
    }
}
