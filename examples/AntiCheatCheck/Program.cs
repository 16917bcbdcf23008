using System;
using System.IO;
using BrireDor.AntiCheat;

// Loads the policy named by the first argument, else anticheat.policy.json beside this program,
// and prints each blocked program that is running.
var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "anticheat.policy.json");
try
{
    var blocked = AntiCheatPolicy.DetectBlockedRunning(AntiCheatPolicy.Load(path));
    foreach (var name in blocked)
        Console.WriteLine("Blocked program running: " + name);
    if (blocked.Length == 0)
        Console.WriteLine("No blocked program is running.");
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine("Policy refused: " + ex.Message);
    return 1;
}
