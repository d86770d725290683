using Microsoft.EntityFrameworkCore;
using QYPlayer.Core.Models;

namespace QYPlayer.Data;

/// <summary>
/// The player's SQLite database. The model is the schema: create it with Database.EnsureCreated().
/// Items belong to their playlist through PlaylistId and are deleted with it.
/// </summary>
public sealed class QYPlayerDbContext : DbContext
{
    public QYPlayerDbContext(DbContextOptions<QYPlayerDbContext> options)
        : base(options)
    {
    }

    public DbSet<Playlist> Playlists => Set<Playlist>();

    public DbSet<PlaylistItem> PlaylistItems => Set<PlaylistItem>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Names compare without case, as the store's duplicate-name check expects.
        modelBuilder.Entity<Playlist>().Property(playlist => playlist.Name).UseCollation("NOCASE");
    }
}
