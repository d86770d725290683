namespace QYPlayer.Core.Models;

/// <summary>
/// A named playlist and its items.
/// </summary>
public sealed class Playlist
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; }

    public List<PlaylistItem> Items { get; set; } = [];
}
