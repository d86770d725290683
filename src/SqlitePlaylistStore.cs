/*
 * Stores playlists and their items in a database through Entity Framework Core, with each call
 * using a fresh context from the injected factory. Every write method first takes a single shared
 * semaphore, so within one store instance a check followed by a write (such as a name-uniqueness
 * test, or reading current item counts) cannot interleave with another write. Reads skip the gate
 * and tracking. Item positions are kept as a compact 0..n-1 sequence, and adding tracks relies on
 * that to place new items at the end.
 */
using Microsoft.EntityFrameworkCore;
using QYPlayer.Core.Models;
using QYPlayer.Core.Playlists;

namespace QYPlayer.Data;

public sealed class SqlitePlaylistStore : IPlaylistStore
{
    private readonly IDbContextFactory<QYPlayerDbContext> _contextFactory;
    /// <summary>
    /// One-slot gate serialising all writes on this instance; each holder releases it in a finally
    /// block, so cancellation or a thrown validation error inside the try cannot leave it held.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public SqlitePlaylistStore(IDbContextFactory<QYPlayerDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<Playlist>> LoadAllAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Loaded without change tracking, playlists sorted by name, each with its items included
        // in ascending Order.
        return await context.Playlists
            .AsNoTracking()
            .OrderBy(playlist => playlist.Name)
            .Include(playlist => playlist.Items.OrderBy(item => item.Order))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Playlist> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is taken, so an empty name throws without waiting on
        // other writers.
        var trimmed = ValidateName(name);

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // The check and the insert share the gate, so two concurrent creates of the same name
            // on this instance cannot both pass the check.
            await ThrowIfNameTakenAsync(context, trimmed, excludeId: null, cancellationToken).ConfigureAwait(false);

            var playlist = new Playlist { Name = trimmed, CreatedUtc = DateTime.UtcNow };
            context.Playlists.Add(playlist);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // After SaveChanges, EF Core has filled in the generated key, so the caller gets a
            // playlist with its Id.
            return playlist;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task RenameAsync(int playlistId, string name, CancellationToken cancellationToken = default)
    {
        var trimmed = ValidateName(name);

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // A missing id throws InvalidOperationException instead of silently doing nothing.
            var playlist = await context.Playlists.FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("歌单不存在或已被删除。");

            // A rename that only changes letter case of the current name skips the duplicate
            // check; otherwise the check excludes this playlist's own row.
            if (!string.Equals(playlist.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                await ThrowIfNameTakenAsync(context, trimmed, playlistId, cancellationToken).ConfigureAwait(false);
            }

            playlist.Name = trimmed;
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task DeleteAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Deletes directly in the database without loading the entity; a missing id is not an
            // error.
            await context.Playlists.Where(p => p.Id == playlistId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task<int> AddTracksAsync(int playlistId, IReadOnlyList<Track> tracks, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tracks);
        // An empty list returns 0 without taking the gate or opening a context.
        if (tracks.Count == 0)
        {
            return 0;
        }

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var existing = await context.PlaylistItems
                .Where(item => item.PlaylistId == playlistId)
                .Select(item => item.FilePath)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Dedup set starts with the paths already in the playlist and compares
            // case-insensitively, so repeats within the new batch are skipped too.
            var seen = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
            // New items are appended after the current count, which matches the end of the list
            // because orders are kept compact. Example: 3 existing items and tracks [a, A, b] give
            // a Order 3, skip A as a duplicate, give b Order 4, and return 2.
            var nextOrder = existing.Count;
            var added = 0;

            foreach (var track in tracks)
            {
                // Blank paths are skipped as well as duplicates.
                if (string.IsNullOrWhiteSpace(track.FilePath) || !seen.Add(track.FilePath))
                {
                    continue;
                }

                context.PlaylistItems.Add(new PlaylistItem
                {
                    PlaylistId = playlistId,
                    FilePath = track.FilePath,
                    Order = nextOrder++,
                    Title = track.DisplayTitle,
                    Artist = track.DisplayArtist
                });
                added++;
            }

            // Nothing is saved when every track was skipped.
            if (added > 0)
            {
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            return added;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task RemoveItemsAsync(int playlistId, IReadOnlyList<int> itemIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        if (itemIds.Count == 0)
        {
            return;
        }

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Copied into a List so the Contains call can be translated into the database query.
            var ids = itemIds.ToList();
            await context.PlaylistItems
                .Where(item => item.PlaylistId == playlistId && ids.Contains(item.Id))
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);

            // The bulk delete bypasses the change tracker, so orders are reloaded and renumbered
            // afterward to close gaps: remaining orders 0, 2, 3 become 0, 1, 2.
            await CompactOrderAsync(context, playlistId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task ReorderAsync(int playlistId, IReadOnlyList<int> orderedItemIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedItemIds);

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var items = await context.PlaylistItems
                .Where(item => item.PlaylistId == playlistId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Maps each requested id to its position; a repeated id makes ToDictionary throw.
            var requested = orderedItemIds
                .Select((id, index) => (id, index))
                .ToDictionary(pair => pair.id, pair => pair.index);

            var sequence = 0;
            // Requested items come first in requested order, then any unlisted items keep their
            // previous relative order. Example: items 10, 11, 12 at orders 0, 1, 2 with request
            // [12, 10] become 12→0, 10→1, 11→2. Ids not in this playlist are ignored.
            foreach (var item in items.OrderBy(item => requested.TryGetValue(item.Id, out var idx) ? idx : int.MaxValue)
                         .ThenBy(item => item.Order))
            {
                item.Order = sequence++;
            }

            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Rewrites every item's Order in this playlist to 0..n-1, keeping the current relative order;
    /// callers must already hold the write gate.
    /// </summary>
    private static async Task CompactOrderAsync(QYPlayerDbContext context, int playlistId, CancellationToken cancellationToken)
    {
        var items = await context.PlaylistItems
            .Where(item => item.PlaylistId == playlistId)
            .OrderBy(item => item.Order)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var sequence = 0;
        foreach (var item in items)
        {
            item.Order = sequence++;
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string ValidateName(string name)
    {
        // A null name is treated as empty, so it ends in the same ArgumentException as a blank
        // one.
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("歌单名称不能为空。", nameof(name));
        }

        return trimmed;
    }

    private static async Task ThrowIfNameTakenAsync(QYPlayerDbContext context, string name, int? excludeId, CancellationToken cancellationToken)
    {
        // When excludeId is given, that playlist's own row is not counted as a clash; whether case
        // matters depends on how the database compares the strings.
        var exists = await context.Playlists.AnyAsync(
            p => p.Name == name && (excludeId == null || p.Id != excludeId),
                cancellationToken).ConfigureAwait(false);

        if (exists)
        {
            throw new InvalidOperationException($"已存在同名歌单「{name}」。");
        }
    }
}
