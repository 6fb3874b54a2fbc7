using System;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace GarlaVia.Models.LoggingDBContext;

/// <summary>
/// EF Core context over the logging database's document table. A document is keyed by its
/// tracking ID and reference tracking ID, so one inbound row (empty reference) and one outbound
/// row can share a tracking ID, and the same document inserted twice is a duplicate key.
/// </summary>
public class LoggingDBContext : DbContext
{
    public string ConnectionString { get; }

    public LoggingDBContext(DbContextOptions<LoggingDBContext> options, string connectionString)
        : base(options)
    {
        ConnectionString = connectionString;
    }

    public virtual DbSet<TblDocument> TblDocuments { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlServer(ConnectionString);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TblDocument>(entity =>
        {
            entity.HasKey(e => new { e.TrackingId, e.RefTrackingId });
            entity.ToTable("tblDocument");
            entity.Property(e => e.TrackingId).HasMaxLength(36);
            entity.Property(e => e.RefTrackingId).HasMaxLength(36);
            entity.Property(e => e.ReceivedDate).HasColumnType("datetime");
            entity.Property(e => e.OriginalFrom).HasMaxLength(50);
            entity.Property(e => e.OriginalTo).HasMaxLength(50);
            entity.Property(e => e.DocumentType).HasMaxLength(250);
        });
    }
}

public class TblDocument
{
    public string TrackingId { get; set; }
    public DateTime ReceivedDate { get; set; }
    public int StateId { get; set; }
    public string OriginalFrom { get; set; }
    public string OriginalTo { get; set; }
    public string DocumentType { get; set; }
    public string RefTrackingId { get; set; }
    public string ErrorMessage { get; set; }
    public string XmlDocument { get; set; }
}
