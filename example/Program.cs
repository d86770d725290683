/*
 * Builds a fresh SQLite database, hands it to SqlitePlaylistStore through a pooled context
 * factory, and runs each store operation once. It prints the stored playlists after each stage.
 * Then it tries a name that clashes with an existing one only in letter case. The schema must
 * exist before the store is used, and the temporary context that creates it is disposed first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using QYPlayer.Core.Models;
using QYPlayer.Data;

// A fresh SQLite file in the temp folder, its schema made from the model.
var path = Path.Combine(Path.GetTempPath(), $"playlists-example-{Guid.NewGuid():N}.db");
var options = new DbContextOptionsBuilder<QYPlayerDbContext>().UseSqlite($"Data Source={path}").Options;
using (var context = new QYPlayerDbContext(options))
{
    context.Database.EnsureCreated();
}

// The store gets a factory rather than a context, so it can open its own contexts on the database
// created above.
var store = new SqlitePlaylistStore(new PooledDbContextFactory<QYPlayerDbContext>(options));

var favourites = await store.CreateAsync("  Favourites ").ConfigureAwait(false);
var drive = await store.CreateAsync("Drive").ConfigureAwait(false);
// Per the tests, the blank path and "/MUSIC/A.MP3" are skipped: the latter repeats "/music/a.mp3"
// except for case. That leaves 3 added.
var added = await store.AddTracksAsync(favourites.Id,
[
    new Track { FilePath = "/music/a.mp3", Title = "Song A", Artist = "Artist A" },
    new Track { FilePath = "/music/b.flac" },
    new Track { FilePath = "/music/c.mp3", Title = "Song C" },
    new Track { FilePath = "/MUSIC/A.MP3" },
    new Track { FilePath = " " }
]).ConfigureAwait(false);
Console.WriteLine($"Added {added} tracks.");
await store.AddTracksAsync(drive.Id, [new Track { FilePath = "/music/d.mp3" }]).ConfigureAwait(false);
await Print("Created and filled").ConfigureAwait(false);

// The items are taken once, in order a, b, c, and their Ids are used by the next two calls.
var items = (await store.LoadAllAsync().ConfigureAwait(false)).Single(p => p.Id == favourites.Id).Items;
// c goes first, a second, and the unlisted b follows, giving c, a, b.
await store.ReorderAsync(favourites.Id, [items[2].Id, items[0].Id]).ConfigureAwait(false);
// items[1] is still b from the earlier snapshot, so c and a remain.
await store.RemoveItemsAsync(favourites.Id, [items[1].Id]).ConfigureAwait(false);
await store.RenameAsync(favourites.Id, "Best of").ConfigureAwait(false);
await store.DeleteAsync(drive.Id).ConfigureAwait(false);
await Print("Reordered, one removed, renamed, one deleted").ConfigureAwait(false);

try
{
    // "BEST OF" matches "Best of" when case is ignored, so the store throws
    // InvalidOperationException, and its message is printed.
    await store.CreateAsync("BEST OF").ConfigureAwait(false);
}
catch (InvalidOperationException ex)
{
    Console.WriteLine(ex.Message);
}

async Task Print(string heading)
{
    Console.WriteLine($"{heading}:");
    foreach (var playlist in await store.LoadAllAsync().ConfigureAwait(false))
    {
        Console.WriteLine($"  {playlist.Name} (#{playlist.Id})");
        foreach (var item in playlist.Items)
        {
            // Title and Artist hold the display values, so b.flac shows "b" and the default
            // artist.
            Console.WriteLine($"    {item.Order}. {item.Title} - {item.Artist} [{item.FilePath}]");
        }
    }
}
