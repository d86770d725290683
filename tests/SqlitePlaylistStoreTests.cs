/*
 * Tests SqlitePlaylistStore against a real SQLite file, created in the constructor and removed in
 * Dispose. xUnit builds a new instance for every test. The helpers add tracks from bare paths and
 * read playlists back through LoadAllAsync. Assertions therefore see stored Ids, names and Order
 * values, not objects held in memory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using QYPlayer.Core.Models;
using QYPlayer.Data;
using Xunit;

namespace QYPlayer.Tests;

/// <summary>
/// Each test gets a fresh SQLite file, joined to the store as the example joins it.
/// </summary>
public sealed class SqlitePlaylistStoreTests : IDisposable
{
    /// <summary>
    /// The Guid makes each file name unique, so tests never share a database.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"playlists-test-{Guid.NewGuid():N}.db");
    private readonly DbContextOptions<QYPlayerDbContext> _options;
    private readonly SqlitePlaylistStore _store;

    public SqlitePlaylistStoreTests()
    {
        _options = new DbContextOptionsBuilder<QYPlayerDbContext>().UseSqlite($"Data Source={_path}").Options;
        // The schema context is disposed before the store opens contexts of its own.
        using (var context = new QYPlayerDbContext(_options))
        {
            context.Database.EnsureCreated();
        }

        _store = new SqlitePlaylistStore(new PooledDbContextFactory<QYPlayerDbContext>(_options));
    }

    public void Dispose()
    {
        // Pooled connections can still hold the file open, and the delete may then fail.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task LoadAll_ReturnsPlaylistsByNameWithItemsInOrder()
    {
        // "b" is created before "A", yet it is expected second, so LoadAll sorts by name, not by
        // Id.
        var b = await CreateWithTracksAsync("b", "/x.mp3", "/y.mp3", "/z.mp3");
        await _store.CreateAsync("A");
        // Only z is listed, so it moves first and x, y keep their order: z, x, y, renumbered 0, 1,
        // 2.
        await _store.ReorderAsync(b.Id, [b.Items[2].Id]);

        var all = await _store.LoadAllAsync();

        Assert.Equal(["A", "b"], all.Select(p => p.Name));
        Assert.Equal(["/z.mp3", "/x.mp3", "/y.mp3"], Paths(all[1]));
        Assert.Equal([0, 1, 2], all[1].Items.Select(i => i.Order));
    }

    [Fact]
    public async Task Create_ReturnsIdAndTrimmedName()
    {
        var created = await _store.CreateAsync("  Mix  ");

        Assert.True(created.Id > 0);
        Assert.Equal("Mix", created.Name);
        Assert.Equal("Mix", (await LoadAsync(created.Id))!.Name);
    }

    [Fact]
    public async Task Rename_ShowsInLoadAll()
    {
        var created = await _store.CreateAsync("Old");

        await _store.RenameAsync(created.Id, " New ");

        Assert.Equal("New", (await LoadAsync(created.Id))!.Name);
    }

    [Fact]
    public async Task Delete_RemovesPlaylistWithItems()
    {
        var created = await CreateWithTracksAsync("Gone", "/a.mp3");

        await _store.DeleteAsync(created.Id);

        Assert.Empty(await _store.LoadAllAsync());
        // LoadAll shows only playlists, so a raw context checks that the item rows went with the
        // deleted playlist.
        using var context = new QYPlayerDbContext(_options);
        Assert.Empty(context.PlaylistItems);
    }

    [Fact]
    public async Task AddTracks_AppendsInOrderWithDisplayTags()
    {
        var created = await _store.CreateAsync("Mix");

        var added = await _store.AddTracksAsync(created.Id,
            [new Track { FilePath = "/m/one.mp3", Title = "One", Artist = "Band" }, new Track { FilePath = "/m/two.flac" }]);

        var items = (await LoadAsync(created.Id))!.Items;
        Assert.Equal(2, added);
        Assert.Equal([0, 1], items.Select(i => i.Order));
        Assert.Equal(["One", "two"], items.Select(i => i.Title));
        Assert.Equal(["Band", "未知艺术家"], items.Select(i => i.Artist));
    }

    [Fact]
    public async Task RemoveItems_RenumbersTheRestFromZero()
    {
        var created = await CreateWithTracksAsync("Mix", "/a.mp3", "/b.mp3", "/c.mp3");

        // Removing the middle item must renumber to 0, 1, not leave 0, 2.
        await _store.RemoveItemsAsync(created.Id, [created.Items[1].Id]);

        var playlist = (await LoadAsync(created.Id))!;
        Assert.Equal(["/a.mp3", "/c.mp3"], Paths(playlist));
        Assert.Equal([0, 1], playlist.Items.Select(i => i.Order));
    }

    [Fact]
    public async Task Reorder_PutsListedItemsFirst()
    {
        var created = await CreateWithTracksAsync("Mix", "/a.mp3", "/b.mp3", "/c.mp3");

        await _store.ReorderAsync(created.Id, [created.Items[2].Id, created.Items[0].Id]);

        Assert.Equal(["/c.mp3", "/a.mp3", "/b.mp3"], Paths((await LoadAsync(created.Id))!));
    }

    [Fact]
    public async Task Names_BlankOrNullAreRefusedAndWriteNothing()
    {
        var created = await _store.CreateAsync("Mix");

        // null! silences the nullable warning. Assert.ThrowsAsync wants the exact type, so
        // ArgumentNullException would fail here.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.CreateAsync(null!));
        await Assert.ThrowsAsync<ArgumentException>(() => _store.CreateAsync("   "));
        await Assert.ThrowsAsync<ArgumentException>(() => _store.RenameAsync(created.Id, ""));

        // The failed calls must leave no playlist behind and must not rename "Mix".
        Assert.Equal(["Mix"], (await _store.LoadAllAsync()).Select(p => p.Name));
    }

    [Fact]
    public async Task Names_TakenIgnoringCaseAreRefusedButOwnCaseChangeGoesThrough()
    {
        var mix = await _store.CreateAsync("Mix");
        var other = await _store.CreateAsync("Other");

        // "MIX" clashes with "Mix" when case is ignored, for both create and rename.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.CreateAsync("MIX"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.RenameAsync(other.Id, "mix"));
        // Renaming a playlist to its own name in another case must pass, so the clash check has to
        // leave out the playlist being renamed.
        await _store.RenameAsync(mix.Id, "MIX");

        Assert.Equal(["MIX", "Other"], (await _store.LoadAllAsync()).Select(p => p.Name));
    }

    [Fact]
    public async Task Rename_UnknownIdThrows()
    {
        // Id 42 was never created in this fresh database.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.RenameAsync(42, "Mix"));
    }

    [Fact]
    public async Task AddTracks_SkipsEmptyBlankAndCaseDuplicatesAndContinuesNumbering()
    {
        var created = await _store.CreateAsync("Mix");

        // An empty list adds nothing and returns 0.
        Assert.Equal(0, await _store.AddTracksAsync(created.Id, []));
        // " " is blank and "/A.MP3" repeats "/a.mp3", so only 2 are added.
        Assert.Equal(2, await AddAsync(created.Id, "/a.mp3", " ", "/b.mp3", "/A.MP3"));
        // "/B.mp3" repeats the stored "/b.mp3" from an earlier call, so 1 is added, and numbering
        // continues at 2.
        Assert.Equal(1, await AddAsync(created.Id, "/B.mp3", "/c.mp3"));

        var playlist = (await LoadAsync(created.Id))!;
        Assert.Equal(["/a.mp3", "/b.mp3", "/c.mp3"], Paths(playlist));
        Assert.Equal([0, 1, 2], playlist.Items.Select(i => i.Order));
    }

    [Fact]
    public async Task RemoveItems_LeavesItemsOfAnotherPlaylist()
    {
        var mine = await CreateWithTracksAsync("Mine", "/a.mp3");
        var theirs = await CreateWithTracksAsync("Theirs", "/b.mp3");

        // The item Id belongs to the other playlist, so removal must be limited to playlistId.
        await _store.RemoveItemsAsync(mine.Id, [theirs.Items[0].Id]);

        Assert.Equal(["/b.mp3"], Paths((await LoadAsync(theirs.Id))!));
    }

    [Fact]
    public async Task Reorder_RefusesRepeatsIgnoresUnknownIdsAndKeepsUnlistedInPreviousOrder()
    {
        var created = await CreateWithTracksAsync("Mix", "/a.mp3", "/b.mp3", "/c.mp3");
        var (a, b, c) = (created.Items[0].Id, created.Items[1].Id, created.Items[2].Id);

        // A repeated Id throws before anything changes, so the order stays a, b, c.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.ReorderAsync(created.Id, [a, a]));
        await _store.ReorderAsync(created.Id, [c, b, a]);
        // a goes first, 999 is ignored, and the unlisted c, b keep their previous order: a, c, b.
        await _store.ReorderAsync(created.Id, [a, 999]);

        Assert.Equal(["/a.mp3", "/c.mp3", "/b.mp3"], Paths((await LoadAsync(created.Id))!));
    }

    private Task<int> AddAsync(int playlistId, params string[] paths) =>
        _store.AddTracksAsync(playlistId, paths.Select(path => new Track { FilePath = path }).ToList());

    private async Task<Playlist> CreateWithTracksAsync(string name, params string[] paths)
    {
        var created = await _store.CreateAsync(name);
        await AddAsync(created.Id, paths);
        // The helper reloads the playlist so the returned Items carry database Ids in stored
        // order.
        return (await LoadAsync(created.Id))!;
    }

    private async Task<Playlist?> LoadAsync(int playlistId) =>
        (await _store.LoadAllAsync()).SingleOrDefault(p => p.Id == playlistId);

    private static string[] Paths(Playlist playlist) => playlist.Items.Select(i => i.FilePath).ToArray();
}
