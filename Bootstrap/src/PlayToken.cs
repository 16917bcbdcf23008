/*
 * Holds the launch-token fields that the bootstrap reads from JSON.
 */
using System;

internal sealed class PlayToken
{
    public string ClientRoot { get; set; } = "";
    public string GameExeRelativePath { get; set; } = "system\\L2.exe";
    public DateTime CreatedUtc { get; set; }
}
