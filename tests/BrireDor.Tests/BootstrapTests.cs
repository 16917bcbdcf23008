/*
 * Runs a copied Bootstrap.exe under mono against a ticket file in a temporary root, then checks
 * its exit code, whether the ticket is still there and whether the scripted game ran. The
 * constructor lays out the root once: a client folder, the runtime ticket path and a marker file.
 * Each test writes a ticket with WriteTicket, calls Bootstrap and inspects the files. Dispose ends
 * a bootstrap that is still running.
 */
using System.Diagnostics;
using Xunit;

namespace BrireDor.Tests;

public class BootstrapTests : IDisposable
{
    private readonly string root = Run.TempDir();
    private readonly string client;
    private readonly string ticket;
    private readonly string mark;
    private Process? bootstrap;

    public BootstrapTests()
    {
        client = Path.Combine(root, "client");
        ticket = Path.Combine(root, "runtime", "play.token.json");
        mark = Path.Combine(root, "game.started");
        // The launcher root is two folders above the one that holds Bootstrap.exe.
        Run.CopyOf(Run.Output("Bootstrap", "net48"), Path.Combine(root, "Debug", "net48"));
        // The script writes its working directory into mark, so one file shows both that the game
        // ran and the folder it ran from.
        Run.Script(Path.Combine(client, "system", "L2.exe"), "pwd > '" + mark + "'");
        // Only the runtime folder is created here, so a test that writes no ticket leaves no file
        // at all, which is the case that gives 11.
        Directory.CreateDirectory(Path.GetDirectoryName(ticket)!);
    }

    public void Dispose()
    {
        if (bootstrap is { HasExited: false }) bootstrap.Kill();
    }

    /// <summary>
    /// CreatedUtc is moved back by secondsAgo, so a negative value puts it in the future: -60 gives
    /// a time one minute ahead.
    /// </summary>
    private void WriteTicket(string clientRoot, int secondsAgo) =>
        File.WriteAllText(ticket, "{\"ClientRoot\": \"" + clientRoot + "\", \"CreatedUtc\": \"" +
            DateTime.UtcNow.AddSeconds(-secondsAgo).ToString("o") + "\"}");

    private int Bootstrap(string? boxKey = null)
    {
        bootstrap = Run.Start("mono", new(), Path.Combine(root, "Debug", "net48", "Bootstrap.exe"));
        // Only a refused launch shows a box, so only those calls pass a key for the window titled
        // BrireDor.
        if (boxKey != null) Run.Press("BrireDor", boxKey);
        return Run.ExitCode(bootstrap);
    }

    [Fact]
    public void A_fresh_ticket_starts_the_game_in_its_system_folder_and_is_used_up()
    {
        WriteTicket(client, 0);

        Assert.Equal(0, Bootstrap());
        Assert.False(File.Exists(ticket));
        // The game can start after Bootstrap has exited, so the marker is polled instead of
        // checked once.
        Assert.True(Run.Eventually(() => File.Exists(mark)));
        // Trim drops the newline that pwd writes; the expected path means the game runs with
        // client/system as its working folder.
        Assert.Equal(Path.Combine(client, "system"), File.ReadAllText(mark).Trim());
    }

    [Theory]
    [InlineData(null, 11)]
    [InlineData("null", 12)]
    [InlineData("expired", 13)]
    [InlineData("future", 13)]
    [InlineData("no client", 14)]
    [InlineData("no game", 15)]
    public void A_refused_launch_shows_its_box_and_does_not_start_the_game(string? ticketKind, int code)
    {
        if (ticketKind == "null") File.WriteAllText(ticket, "null");
        if (ticketKind == "expired") WriteTicket(client, 60);
        if (ticketKind == "future") WriteTicket(client, -60);
        if (ticketKind == "no client") WriteTicket(Path.Combine(root, "gone"), 0);
        // The root holds no system folder, so the ticket names a real folder that has no game in
        // it.
        if (ticketKind == "no game") WriteTicket(root, 0);

        Assert.Equal(code, Bootstrap("Return"));
        // A null ticket is left in place; every other refused ticket is used up.
        Assert.Equal(ticketKind == "null", File.Exists(ticket));
        Assert.False(File.Exists(mark));
    }
}
