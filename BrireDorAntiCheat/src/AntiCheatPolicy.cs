/*
 * Reads a JSON policy file into a policy object and refuses it unless its bind host equals one
 * fixed value compared case-insensitively. It then checks the machine's running processes against
 * the policy's blocked list. Load supplies the policy whose list DetectBlockedRunning reads;
 * nothing else is shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrireDor.AntiCheat;

public sealed class AntiCheatPolicy
{
    public string projectName { get; set; } = "";
    public string mode { get; set; } = "";
    public string environment { get; set; } = "";
    public string bindHost { get; set; } = "";
    public string[] blockedProcesses { get; set; } = Array.Empty<string>();

    public static AntiCheatPolicy Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Policy não encontrada", path);

        var json = File.ReadAllText(path);
        // Case-insensitive matching lets keys like "BindHost" fill these lower-case properties,
        // and missing keys keep their empty defaults, so a file without bindHost fails the check
        // below.
        var policy = JsonSerializer.Deserialize<AntiCheatPolicy>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (policy is null)
            throw new InvalidOperationException("Falha ao desserializar anticheat.policy.json");

        if (!string.Equals(policy.bindHost, "www.briredor.example", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("bindHost inválido.");

        return policy;
    }

    public static string[] DetectBlockedRunning(AntiCheatPolicy policy)
    {
        var running = System.Diagnostics.Process.GetProcesses()
            .Select(p =>
            {
                // Reading the name can throw for an exited or inaccessible process; those become
                // empty and are filtered out. "Notepad" becomes "notepad.exe".
                try { return (p.ProcessName + ".exe").ToLowerInvariant(); }
                catch { return ""; }
            })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToArray();

        // Each entry is lowercased before lookup, so "Tool.EXE" matches "tool.exe"; entries
        // without ".exe" never match, and case-only duplicates collapse to one.
        return policy.blockedProcesses
            .Where(p => running.Contains(p.ToLowerInvariant()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
