using QYPlayer.Core.Models;

namespace QYPlayer.Core.Playlists;

/// <summary>
/// Keeps playlists and their ordered items.
/// </summary>
public interface IPlaylistStore
{
    Task<IReadOnlyList<Playlist>> LoadAllAsync(CancellationToken cancellationToken = default);

    Task<Playlist> CreateAsync(string name, CancellationToken cancellationToken = default);

    Task RenameAsync(int playlistId, string name, CancellationToken cancellationToken = default);

    Task DeleteAsync(int playlistId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends the tracks not already in the playlist and returns how many were added.
    /// </summary>
    Task<int> AddTracksAsync(int playlistId, IReadOnlyList<Track> tracks, CancellationToken cancellationToken = default);

    Task RemoveItemsAsync(int playlistId, IReadOnlyList<int> itemIds, CancellationToken cancellationToken = default);

    Task ReorderAsync(int playlistId, IReadOnlyList<int> orderedItemIds, CancellationToken cancellationToken = default);
}
