/*
 * Runs a copied Launcher.exe under mono with HOME set to a temporary home, where the saved client
 * folder lives in .local/share/BrireDor/launcher.user.json. AddCore puts a script in place of
 * LauncherPremium.Core.exe that prints each argument it receives in brackets. Each test saves a
 * folder or leaves none, starts the launcher and presses keys in any window it opens. It then
 * checks the exit code, the output and the files the launcher wrote.
 */
using System.Diagnostics;
using Xunit;

namespace BrireDor.Tests;

public class LauncherTests : IDisposable
{
    private readonly string home = Run.TempDir();
    private readonly string launcherDir;
    private readonly string userConfig;
    private Process? launcher;

    public LauncherTests()
    {
        // The launcher copy lives inside home, so each test has its own install.path.txt and core.
        launcherDir = Run.CopyOf(Run.Output("Launcher", "net48"), Path.Combine(home, "launcher"));
        userConfig = Path.Combine(home, ".local", "share", "BrireDor", "launcher.user.json");
    }

    public void Dispose()
    {
        if (launcher is { HasExited: false }) launcher.Kill();
    }

    private void SaveClientRoot(string folder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(userConfig)!);
        File.WriteAllText(userConfig, "{\"clientRoot\": \"" + folder + "\"}");
    }

    /// <summary>
    /// printf repeats its format for every argument in "$@", giving one bracketed line each, so
    /// "two words" prints as [two words].
    /// </summary>
    private void AddCore() =>
        Run.Script(Path.Combine(launcherDir, "LauncherPremium.Core.exe"), "printf '[%s]\\n' \"$@\"");

    private void Launcher(params string[] args) => launcher =
        Run.Start("mono", new() { ["HOME"] = home }, new[] { Path.Combine(launcherDir, "Launcher.exe") }.Concat(args).ToArray());

    [Fact]
    public void A_saved_folder_is_written_down_and_the_core_gets_the_arguments_intact()
    {
        var clientRoot = Run.TempDir();
        SaveClientRoot(clientRoot);
        AddCore();

        // A quote, a trailing backslash and a space are the arguments most easily split or changed
        // when a command line is rebuilt.
        Launcher("a\"b", "C:\\dir\\", "two words");

        Assert.Equal(0, Run.ExitCode(launcher!));
        // The core inherits the output, so this reads to the end of both programs.
        Assert.Equal("[a\"b]\n[C:\\dir\\]\n[two words]\n", launcher!.StandardOutput.ReadToEnd());
        // The file must hold exactly the client root, with no newline.
        Assert.Equal(clientRoot, File.ReadAllText(Path.Combine(launcherDir, "install.path.txt")));
    }

    [Theory]
    [InlineData(false, "Return", 0)]
    [InlineData(true, "Escape", 2)]
    public void With_no_usable_saved_folder_the_launcher_asks_for_one(bool firstRun, string key, int code)
    {
        // A first run has no config at all, while a later run names a folder that does not exist;
        // both must open the folder dialog.
        if (!firstRun) SaveClientRoot(Path.Combine(home, "gone"));
        AddCore();

        Launcher();
        Run.Press("Browse For Folder", key);

        Assert.Equal(code, Run.ExitCode(launcher!));
        // OK takes the suggested folder, HOME/Games/BrireDor; a cancelled dialog saves nothing.
        if (code == 0) Assert.Contains(Path.Combine(home, "Games", "BrireDor"), File.ReadAllText(userConfig));
        else Assert.False(File.Exists(userConfig));
    }

    [Fact]
    public void A_missing_core_shows_its_box_and_ends_with_3()
    {
        SaveClientRoot(home);
        // The saved folder exists, so the missing core is the only reason left for the refusal and
        // exit code 3.
        File.Delete(Path.Combine(launcherDir, "LauncherPremium.Core.exe"));

        Launcher();
        Run.Press("BrireDor", "Return");

        Assert.Equal(3, Run.ExitCode(launcher!));
    }
}
