using System.Diagnostics;
using Xunit;

// The message boxes and the folder dialog are found by their titles, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The programs run under Mono, Xvfb and xdotool, as on the project's Linux machines.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace BrireDor.Tests;

/// <summary>Starts the built programs as their users do, each in a folder of its own.</summary>
internal static class Run
{
    private static readonly DirectoryInfo TestOutput = new(AppContext.BaseDirectory);

    /// <summary>The build output of a part, in the configuration the tests were built in.</summary>
    public static string Output(string part, string framework)
    {
        var root = TestOutput;
        while (!File.Exists(Path.Combine(root.FullName, "BrireDor.slnx"))) root = root.Parent!;
        return Path.Combine(root.FullName, part, "bin", TestOutput.Parent!.Name, framework);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "briredor-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string CopyOf(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(file, dst);
        }
        return to;
    }

    public static void Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static Process Start(string file, Dictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["MONO_IOMAP"] = "all";
        foreach (var (key, value) in env) psi.Environment[key] = value;
        return Process.Start(psi)!;
    }

    /// <summary>Sends a key to the visible window with this title, once it shows.</summary>
    public static void Press(string title, string key)
    {
        using var xdotool = Start("xdotool", new(), "search", "--sync", "--onlyvisible", "--name", "^" + title + "$", "key", key);
        var shown = xdotool.WaitForExit(60000);
        if (!shown) xdotool.Kill();
        Assert.True(shown, "no window " + title);
    }

    /// <summary>The exit code of a program that must end within a minute.</summary>
    public static int ExitCode(Process program)
    {
        Assert.True(program.WaitForExit(60000));
        return program.ExitCode;
    }

    public static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }
}
