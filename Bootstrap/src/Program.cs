/*
 * Checks a short-lived JSON launch token and, if it passes, starts the game executable the token
 * names. The token file sits in a runtime folder found by climbing up from the executable's base
 * directory. Each failed check shows a message box and returns its own exit code from 10 to 15,
 * and any exception returns 99. The token is deleted when it has expired or a path is bad, and
 * also just before the game starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            var bootstrapDir = AppDomain.CurrentDomain.BaseDirectory;
            // Any null step in the parent chain makes this null, which leads to exit code 10.
            var launcherRoot = Directory.GetParent(bootstrapDir)?.Parent?.Parent?.FullName;

            if (string.IsNullOrWhiteSpace(launcherRoot))
            {
                MessageBox.Show("Launcher root not found.", "BrireDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 10;
            }

            var runtimeDir = Path.Combine(launcherRoot, "runtime");
            var tokenPath = Path.Combine(runtimeDir, "play.token.json");

            if (!File.Exists(tokenPath))
            {
                MessageBox.Show("Unauthorized launch. Please start the game using the official launcher.", "BrireDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 11;
            }

            var json = File.ReadAllText(tokenPath);
            // Malformed JSON throws into the catch below, while a literal JSON null yields a null
            // token.
            var token = JsonSerializer.Deserialize<PlayToken>(json);

            if (token == null)
            {
                MessageBox.Show("Invalid launch token.", "BrireDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 12;
            }

            // A token with no CreatedUtc keeps DateTime.MinValue, so its age is huge and it counts
            // as expired.
            var age = DateTime.UtcNow - token.CreatedUtc;
            // A timestamp in the future gives a negative age and is also rejected; for example, a
            // token created 31 seconds ago fails and one created 30 seconds ago passes.
            if (age.TotalSeconds < 0 || age.TotalSeconds > 30)
            {
                TryDelete(tokenPath);
                MessageBox.Show("Launch token expired. Open the game from the launcher again.", "BrireDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 13;
            }

            if (string.IsNullOrWhiteSpace(token.ClientRoot) || !Directory.Exists(token.ClientRoot))
            {
                TryDelete(tokenPath);
                MessageBox.Show("Client folder not found.", "BrireDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 14;
            }

            var gameExe = Path.Combine(token.ClientRoot, token.GameExeRelativePath);
            if (!File.Exists(gameExe))
            {
                TryDelete(tokenPath);
                MessageBox.Show("Game executable not found.", "BrireDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 15;
            }

            // Consome o token (1 uso)
            TryDelete(tokenPath);

            Process.Start(new ProcessStartInfo
            {
                FileName = gameExe,
                WorkingDirectory = Path.GetDirectoryName(gameExe) ?? token.ClientRoot,
                UseShellExecute = true
            });

            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Bootstrap launch failed: " + ex.Message, "BrireDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 99;
        }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so a failed delete never changes the exit code.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
