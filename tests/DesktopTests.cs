/*
 * Tests of the desktop launcher that cover option parsing, the instance name, Windows argument
 * quoting and end-to-end smoke runs of the built program, each of which is judged by the one-line
 * report it writes. DesktopRunTests gives each test a fresh temporary folder and deletes it in
 * Dispose. Arguments points the report, home and profile into that folder and takes node from
 * PATH. WebRoot fakes an install, and Run starts the program under mono, checks its exit code and
 * reads the report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// The cases are an option with no value, a whitespace-only value, an unknown option, and smoke
/// runs given only one of --home and --profile.
/// </summary>
public class LaunchOptionsTests {
    [Theory]
    [InlineData("--home")]
    [InlineData("--home", " ")]
    [InlineData("--port", "8080")]
    [InlineData("--smoke", "report", "--home", "h")]
    [InlineData("--smoke", "report", "--profile", "p")]
    public void RejectsIncompleteOrUnknownOptions(params string[] args) {
        Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(args));
    }

    [Fact]
    public void PdcnDefaultsToTheWebRootsBin() {
        string root = Path.GetFullPath("web");
        Assert.Equal(Path.Combine(root, "bin", "pdcn.exe"), LaunchOptions.Parse(new[] { "--web-root", "web" }).Pdcn);
    }

    [Fact]
    public void InstanceNameIgnoresTrailingSeparatorAndCaseOnly() {
        Func<string, string> name = home => LaunchOptions.Parse(new[] { "--home", home }).InstanceName();
        // "/TMP/home/" must name the same instance as "/tmp/Home", so case and one trailing
        // separator are ignored, while a different folder gives another name.
        Assert.Equal(name("/tmp/Home"), name("/TMP/home" + Path.DirectorySeparatorChar));
        Assert.NotEqual(name("/tmp/Home"), name("/tmp/Other"));
    }
}

public class QuoteTests {
    [Theory]
    [InlineData(@"C:\a\", @"""C:\a\\""")]
    [InlineData(@"a""b", @"""a\""b""")]
    [InlineData(@"a\\""b", @"""a\\\\\""b""")]
    public void FollowsWindowsCommandLineRules(string argument, string quoted) {
        Assert.Equal(quoted, LocalServer.Quote(argument));
    }
}

public class DesktopRunTests : IDisposable {
    private readonly string temp = Path.Combine(Path.GetTempPath(), "pdcn-test-" + Guid.NewGuid().ToString("N"));
    private static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    public DesktopRunTests() { Directory.CreateDirectory(temp); }
    public void Dispose() { Directory.Delete(temp, true); }

    private string[] Arguments(string webRoot) {
        // First throws, failing the test, when no PATH folder contains node.
        string node = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "node")).First(File.Exists);
        return new[] { "--smoke", Path.Combine(temp, "report"), "--web-root", webRoot, "--node", node, "--home", Path.Combine(temp, "home"), "--profile", Path.Combine(temp, "profile") };
    }

    // Runs the built program under Mono as the README starts it, and returns its report.
    private string Run(string webRoot, int exitCode) {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDCN_Desktop.exe");
        // Each argument is quoted so that paths with spaces reach the program intact.
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(Arguments(webRoot)).Select(LocalServer.Quote))) { UseShellExecute = false };
        using (Process program = Process.Start(psi)) {
            Assert.True(program.WaitForExit(60000));
            Assert.Equal(exitCode, program.ExitCode);
        }
        return File.ReadAllText(Path.Combine(temp, "report"));
    }

    private string WebRoot(string server) {
        string root = Path.Combine(temp, "web"); Directory.CreateDirectory(Path.Combine(root, "bin"));
        // An empty file is enough to sit at the default pdcn path, which is bin/pdcn.exe under the
        // web root.
        File.WriteAllText(Path.Combine(root, "bin", "pdcn.exe"), "");
        if (server != null) File.WriteAllText(Path.Combine(root, "server.mjs"), server);
        return root;
    }

    [Fact]
    public void SmokeRunPassesOnTheWebStandInAndEndsItsServer() {
        Match report = Regex.Match(Run(Path.Combine(Repository, "stubs", "web"), 0), @"^OK WebView2 PDCN \d+ serverPid=(\d+)$");
        Assert.True(report.Success);
        // GetProcessById throws ArgumentException when no process has that id, which shows that
        // the server ended with the window.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(report.Groups[1].Value)));
    }

    [Theory]
    [InlineData(null, "FAIL 请把 PDCN 压缩包完整解压到同一个文件夹后再打开。")]
    [InlineData("process.exit(1);", "FAIL 无法启动 PDCN 本机服务。")]
    public void SmokeRunReportsAServerThatCannotStart(string server, string report) {
        Assert.Equal(report, Run(WebRoot(server), 1));
    }

    [Fact]
    public void SecondWindowForTheSameHomeIsRefused() {
        string[] args = Arguments(WebRoot(null));
        // Holding the named mutex makes the in-process entry point see another window for the same
        // home, so it returns 1.
        using (new Mutex(true, LaunchOptions.Parse(args).InstanceName())) {
            Assert.Equal(1, typeof(LaunchOptions).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }
        Assert.Equal("FAIL PDCN 已打开。", File.ReadAllText(Path.Combine(temp, "report")));
    }
}
