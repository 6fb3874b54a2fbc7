/*
 * Maps five entity classes onto SQL Server tables whose table and primary-key names are built from
 * a per-instance ledger prefix, so one context type can reach the same set of tables under
 * different prefixes. The prefix comes from a LedgerDbContextOptionsExtension found in the options
 * at construction, or later from Configure, and OnModelCreating reads it when the model is built.
 * CheckLedger compares a caller's ledger string against the one this instance uses. Each entity
 * has a row-version timestamp that EF Core uses for optimistic concurrency, and explicit column
 * names, lengths and SQL types fix how properties reach the table.
 */
using System;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

public class EdeliveryNSContext : DbContext
{
    private string _connectionString;
    /// <summary>
    /// Prefix placed before every table and key name: "ABC" gives table "ABC$NS TS Exchange" and
    /// key "ABC$NS TS Exchange$0". If it stays null, string concatenation treats it as empty and
    /// the names start with "$".
    /// </summary>
    public string ledger { get; set; }

    public EdeliveryNSContext(DbContextOptions<EdeliveryNSContext> options)
        : base(options)
    {
        // FindExtension returns null when no such extension was added to the options, and then
        // ledger stays null until Configure sets it. OnModelCreating is only invoked when the
        // model is first needed, so a value set here is in place by then.
        var extension = options.FindExtension<LedgerDbContextOptionsExtension>();
        if (extension != null)
        {
            ledger = extension.Ledger;
        }
    }

    /// <summary>
    /// Replaces the ledger prefix. OnModelCreating reads the field when the model is built, so a
    /// value set after that point does not rename the tables of a model that is already built.
    /// </summary>
    public void Configure(string connectionString, string ledger)
    {
        this.ledger = ledger;
    }


    /// <summary>
    /// Nothing is configured here, so the provider and connection must come from the options passed
    /// to the constructor.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Uses string.Equals, which is ordinal and case-sensitive, so "abc" does not match "ABC". A
    /// null argument throws NullReferenceException; a null stored ledger with a non-null argument
    /// returns false.
    /// </summary>
    public bool CheckLedger(string ledger)
    {
        return ledger.Equals(this.ledger);
    }

    public virtual DbSet<NsTsErrorMarkedEntry> NsTsErrorMarkedEntries { get; set; }

    public virtual DbSet<NsTsExchange> NsTsExchanges { get; set; }

    public virtual DbSet<NsTsOriginalTrackingId> NsTsOriginalTrackingIds { get; set; }

    public virtual DbSet<NsTsOxalisError> NsTsOxalisErrors { get; set; }

    public virtual DbSet<NsTsOxalisProcessed> NsTsOxalisProcesseds { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<NsTsErrorMarkedEntry>(entity =>
        {
            // Key constraint names use the same prefix as the table name, with "$0" appended.
            entity.HasKey(e => e.TrackingId)
                .HasName(ledger + "$NS TS ErrorMarkedEntry$0");

            entity.ToTable(ledger + "$NS TS ErrorMarkedEntry");

            entity.Property(e => e.TrackingId)
                .HasMaxLength(36)
                .HasColumnName("TrackingID");
            // As a row version the column is generated by the database, and EF Core adds it to the
            // WHERE clause of updates and deletes. If the row changed since it was read, a
            // DbUpdateConcurrencyException is thrown.
            entity.Property(e => e.Timestamp)
                .IsRowVersion()
                .IsConcurrencyToken()
                .HasColumnName("timestamp");
        });

        modelBuilder.Entity<NsTsExchange>(entity =>
        {
            entity.HasKey(e => e.EntryNo)
                .HasName(ledger + "$NS TS Exchange$0");

            entity.ToTable(ledger + "$NS TS Exchange");

            // Both unique indexes end with EntryNo, the primary key, so every combination is
            // unique by construction. The index names "$1" and "$2" carry no ledger prefix.
            entity.HasIndex(e => new { e.Status, e.SendDocumentResponse, e.EntryNo }, "$1")
                .IsUnique();

            entity.HasIndex(e => new { e.Status, e.Root, e.EntryNo }, "$2")
                .IsUnique();

            entity.Property(e => e.EntryNo)
                .HasColumnName("Entry No_");
            entity.Property(e => e.CustomizationId)
                .HasMaxLength(250)
                .HasColumnName("CustomizationID");
            // Date and Time are separate datetime columns, each mapped from a full DateTime
            // property.
            entity.Property(e => e.Date).HasColumnType("datetime");
            entity.Property(e => e.ErrorMessage)
                .HasMaxLength(250)
                .HasColumnName("Error Message");
            entity.Property(e => e.Namespace).HasMaxLength(100);
            entity.Property(e => e.NavisionError)
                .HasMaxLength(250)
                .HasColumnName("Navision Error");
            entity.Property(e => e.ReceiverPartyIdentifier)
                .HasMaxLength(35)
                .HasColumnName("Receiver Party Identifier");
            entity.Property(e => e.ReceiverPartyIdentifierType)
                .HasMaxLength(20)
                .HasColumnName("Receiver Party Identifier Type");
            entity.Property(e => e.Root).HasMaxLength(240);
            // SendDocumentResponse and ValidationError are byte properties with no type set, so on
            // SQL Server they map to tinyint by convention.
            entity.Property(e => e.SendDocumentResponse).HasColumnName("SendDocument Response");
            entity.Property(e => e.SenderCertificate)
                .HasMaxLength(250)
                .HasColumnName("Sender Certificate");
            entity.Property(e => e.SenderPartyIdentifier)
                .HasMaxLength(35)
                .HasColumnName("Sender Party Identifier");
            entity.Property(e => e.SenderPartyIdentifierType)
                .HasMaxLength(20)
                .HasColumnName("Sender Party Identifier Type");
            entity.Property(e => e.StatusChangedBy)
                .HasMaxLength(40)
                .HasColumnName("Status Changed By");
            entity.Property(e => e.Time).HasColumnType("datetime");
            entity.Property(e => e.Timestamp)
                .IsRowVersion()
                .IsConcurrencyToken()
                .HasColumnName("timestamp");
            entity.Property(e => e.TrackingId)
                .HasMaxLength(36)
                .HasColumnName("Tracking ID");
            entity.Property(e => e.TsDocumentId)
                .HasMaxLength(30)
                .HasColumnName("TS_DocumentId");
            entity.Property(e => e.TsStatus)
                .HasMaxLength(30)
                .HasColumnName("TS_Status");
            entity.Property(e => e.TsTableId).HasColumnName("TS_TableId");
            entity.Property(e => e.UserId)
                .HasMaxLength(20)
                .HasColumnName("User ID");
            entity.Property(e => e.ValidationError).HasColumnName("Validation Error");
        });

        modelBuilder.Entity<NsTsOriginalTrackingId>(entity =>
        {
            entity.HasKey(e => e.TrackingId)
                .HasName(ledger + "$NS TS OriginalTrackingID$0");

            entity.ToTable(ledger + "$NS TS OriginalTrackingID");

            entity.Property(e => e.TrackingId)
                .HasMaxLength(36)
                .HasColumnName("TrackingID");
            entity.Property(e => e.OriginalTrackingId)
                .HasMaxLength(36)
                .HasColumnName("OriginalTrackingID");
            entity.Property(e => e.Timestamp)
                .IsRowVersion()
                .IsConcurrencyToken()
                .HasColumnName("timestamp");
        });

        // This mapping and the NsTsOxalisProcessed one below configure the same columns with the
        // same lengths and types. Direction has no explicit mapping and uses a column named
        // Direction by convention.
        modelBuilder.Entity<NsTsOxalisError>(entity =>
        {
            entity.HasKey(e => e.EntryNo)
                .HasName(ledger + "$NS TS OxalisErrors$0");

            entity.ToTable(ledger + "$NS TS OxalisErrors");

            entity.Property(e => e.EntryNo).HasColumnName("Entry No_");
            entity.Property(e => e.Date).HasColumnType("datetime");
            entity.Property(e => e.DocumentStatus)
                .HasMaxLength(30)
                .HasColumnName("Document Status");
            entity.Property(e => e.DocumentType)
                .HasMaxLength(200)
                .HasColumnName("Document Type");
            entity.Property(e => e.MessageId)
                .HasMaxLength(36)
                .HasColumnName("Message ID");
            entity.Property(e => e.PresumedId)
                .HasMaxLength(60)
                .HasColumnName("PresumedID");
            entity.Property(e => e.Receiver).HasMaxLength(60);
            entity.Property(e => e.Sender).HasMaxLength(60);
            // Stacktrace, XmlPayload and XmlSbdh are stored as raw bytes in the image type, and
            // any text encoding is left to the code that writes or reads them.
            entity.Property(e => e.Stacktrace).HasColumnType("image");
            entity.Property(e => e.Timestamp)
                .IsRowVersion()
                .IsConcurrencyToken()
                .HasColumnName("timestamp");
            entity.Property(e => e.XmlPayload).HasColumnType("image");
            entity.Property(e => e.XmlSbdh)
                .HasColumnType("image")
                .HasColumnName("XmlSBDH");
        });

        modelBuilder.Entity<NsTsOxalisProcessed>(entity =>
        {
            entity.HasKey(e => e.EntryNo)
                .HasName(ledger + "$NS TS OxalisProcessed$0");

            entity.ToTable(ledger + "$NS TS OxalisProcessed");

            entity.Property(e => e.EntryNo).HasColumnName("Entry No_");
            entity.Property(e => e.Date).HasColumnType("datetime");
            entity.Property(e => e.DocumentStatus)
                .HasMaxLength(30)
                .HasColumnName("Document Status");
            entity.Property(e => e.DocumentType)
                .HasMaxLength(200)
                .HasColumnName("Document Type");
            entity.Property(e => e.MessageId)
                .HasMaxLength(36)
                .HasColumnName("Message ID");
            entity.Property(e => e.PresumedId)
                .HasMaxLength(60)
                .HasColumnName("PresumedID");
            entity.Property(e => e.Receiver).HasMaxLength(60);
            entity.Property(e => e.Sender).HasMaxLength(60);
            entity.Property(e => e.Stacktrace).HasColumnType("image");
            entity.Property(e => e.Timestamp)
                .IsRowVersion()
                .IsConcurrencyToken()
                .HasColumnName("timestamp");
            entity.Property(e => e.XmlPayload).HasColumnType("image");
            entity.Property(e => e.XmlSbdh)
                .HasColumnType("image")
                .HasColumnName("XmlSBDH");
        });
    }
}
