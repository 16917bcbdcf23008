/*
 * Starts LauncherPremium.Core.exe from this executable's folder once a client folder is known.
 * Main reads the saved folder from a JSON file under local application data, shows a folder picker
 * when none is saved or the folder is gone, and saves the choice. It then writes the path to
 * install.path.txt beside the executable and passes its own arguments, re-quoted, to the core
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Program
{
    private static string AppName = "BrireDor";
    private static string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrireDor");
    private static string UserConfig = Path.Combine(ConfigDir, "launcher.user.json");

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            Application.EnableVisualStyles();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string corePath = Path.Combine(baseDir, "LauncherPremium.Core.exe");
            string installPath = Path.Combine(baseDir, "install.path.txt");
            Directory.CreateDirectory(ConfigDir);

            string clientRoot = ReadClientRoot();
            // A saved root whose folder has since been deleted counts as unset, so the user is
            // asked again.
            if (string.IsNullOrWhiteSpace(clientRoot) || !Directory.Exists(clientRoot))
            {
                clientRoot = AskClientRoot();
                if (string.IsNullOrWhiteSpace(clientRoot)) return 2;
                Directory.CreateDirectory(clientRoot);
                SaveClientRoot(clientRoot);
            }

            // Rewritten on every run, so it matches the root whether it was loaded or just chosen.
            File.WriteAllText(installPath, clientRoot, Encoding.UTF8);

            if (!File.Exists(corePath))
            {
                MessageBox.Show("LauncherPremium.Core.exe nao encontrado em:\n" + corePath, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = corePath;
            psi.WorkingDirectory = baseDir;
            psi.UseShellExecute = false;
            psi.Arguments = BuildArguments(args);
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Falha ao iniciar o launcher:\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Quotes each argument so a Windows command-line parser splits it back unchanged. Backslashes
    /// before a quote are doubled and the quote is escaped, and trailing backslashes are doubled
    /// because a closing quote follows. Example: C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string BuildArguments(string[] args)
    {
        if (args == null || args.Length == 0) return "";
        StringBuilder sb = new StringBuilder();
        foreach (string a in args)
        {
            if (sb.Length > 0) sb.Append(" ");
            string escaped = Regex.Replace(a, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            sb.Append("\"").Append(escaped).Append("\"");
        }
        return sb.ToString();
    }

    private static string AskClientRoot()
    {
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "Escolha a pasta onde o cliente BrireDor sera baixado/atualizado";
            dlg.ShowNewFolderButton = true;
            string sugestao = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "BrireDor");
            // Creating the suggested folder lets the dialog preselect it; any failure leaves the
            // dialog's default.
            try { Directory.CreateDirectory(sugestao); dlg.SelectedPath = sugestao; } catch { }
            DialogResult result = dlg.ShowDialog();
            if (result != DialogResult.OK) return "";
            return dlg.SelectedPath;
        }
    }

    private static string ReadClientRoot()
    {
        try
        {
            if (!File.Exists(UserConfig)) return "";
            string json = File.ReadAllText(UserConfig, Encoding.UTF8);
            // Captures the clientRoot string value, which may contain backslash-escaped
            // characters. A missing file, no match or any exception all give an empty string.
            Match m = Regex.Match(json, "\"clientRoot\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            if (!m.Success) return "";
            return JsonUnescape(m.Groups[1].Value);
        }
        catch { return ""; }
    }

    private static void SaveClientRoot(string clientRoot)
    {
        Directory.CreateDirectory(ConfigDir);
        string json = "{\r\n" +
                      "  \"schemaVersion\": 1,\r\n" +
                      "  \"clientRoot\": \"" + JsonEscape(clientRoot) + "\"\r\n" +
                      "}\r\n";
        File.WriteAllText(UserConfig, json, Encoding.UTF8);
    }

    private static string JsonEscape(string s)
    {
        // Escapes only backslashes and quotes, the two sequences JsonUnescape turns back.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string JsonUnescape(string s)
    {
        return s.Replace("\\\\", "\\").Replace("\\\"", "\"");
    }
}
