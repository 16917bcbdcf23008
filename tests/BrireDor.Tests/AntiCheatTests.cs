/*
 * Tests policy loading and blocked-program detection. Each load test writes JSON into a fresh temp
 * folder through Policy, while the detection test builds a policy directly and starts a real sleep
 * process to find.
 */
using System.Diagnostics;
using BrireDor.AntiCheat;
using Xunit;

namespace BrireDor.Tests;

public class AntiCheatTests
{
    private static string Policy(string json)
    {
        // A new random folder per call keeps tests from reading each other's policy files.
        var path = Path.Combine(Run.TempDir(), "anticheat.policy.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void Load_binds_keys_written_in_another_case()
    {
        var policy = AntiCheatPolicy.Load(Policy(
            "{\"BindHost\": \"www.briredor.example\", \"MODE\": \"enforce\", \"BLOCKEDPROCESSES\": [\"x.exe\"]}"));

        Assert.Equal("enforce", policy.mode);
        Assert.Equal(new[] { "x.exe" }, policy.blockedProcesses);
    }

    [Fact]
    public void Load_refuses_a_missing_file_a_null_policy_and_another_host()
    {
        Assert.Throws<FileNotFoundException>(() => AntiCheatPolicy.Load(Path.Combine(Run.TempDir(), "none.json")));
        Assert.Throws<InvalidOperationException>(() => AntiCheatPolicy.Load(Policy("null")));
        Assert.Throws<InvalidOperationException>(() => AntiCheatPolicy.Load(Policy("{\"bindHost\": \"www.other.example\"}")));
    }

    [Fact]
    public void DetectBlockedRunning_names_a_running_program_once()
    {
        using var sleep = Process.Start("sleep", "30");
        try
        {
            // The first two names differ only in case and the process is named sleep, so the
            // single expected result means case and the .exe ending are ignored and the first
            // spelling is kept.
            var policy = new AntiCheatPolicy { blockedProcesses = new[] { "sleep.exe", "SLEEP.EXE", "not-running-here.exe" } };

            Assert.Equal(new[] { "sleep.exe" }, AntiCheatPolicy.DetectBlockedRunning(policy));
        }
        finally
        {
            // This runs in finally so a failed assertion still ends the 30-second sleep.
            sleep.Kill();
        }
    }
}
