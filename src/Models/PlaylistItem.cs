namespace QYPlayer.Core.Models;

/// <summary>
/// One track in a playlist, at position Order, with the title and artist shown for it.
/// </summary>
public sealed class PlaylistItem
{
    public int Id { get; set; }

    public int PlaylistId { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public int Order { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Artist { get; set; } = string.Empty;
}
