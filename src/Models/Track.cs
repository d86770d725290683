namespace QYPlayer.Core.Models;

/// <summary>
/// A track file with its tags, and the title and artist to show for it.
/// </summary>
public sealed class Track
{
    public string FilePath { get; set; } = string.Empty;

    public string? Title { get; set; }

    public string? Artist { get; set; }

    /// <summary>
    /// The title, or the file's name without extension when the title is blank.
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Path.GetFileNameWithoutExtension(FilePath) : Title;

    public string DisplayArtist => string.IsNullOrWhiteSpace(Artist) ? "未知艺术家" : Artist;
}
