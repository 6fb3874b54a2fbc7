/*
 * Maps the Oxalis MySQL tables to entities, so the API can read accounts and their receivers,
 * messages with their stored content and log lines, and the AccountMessage notices. Column names
 * are given explicitly since the tables use snake_case names. The lengths given for AccountMessage
 * match the migration's varchar sizes, and those of Message's status, message_uuid and
 * document_type_id match the columns the triggers copy them into.
 */
using System;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace GarlaVia.Models.OxalisContext;

/// <summary>
/// EF Core context over one Oxalis schema. The five Oxalis tables are mapped but left out of the
/// migrations (Oxalis owns them); AccountMessage is this project's own table, with the triggers on
/// Message that fill it, and is created by the migrations.
/// </summary>
public class OxalisDBContext : DbContext
{
    /// <summary>
    /// Takes only options and does not override OnConfiguring, so the options passed in must
    /// already name the MySQL provider and connection.
    /// </summary>
    public OxalisDBContext(DbContextOptions<OxalisDBContext> options)
        : base(options)
    {
    }

    public virtual DbSet<Account> Accounts { get; set; }

    public virtual DbSet<AccountReceiver> AccountReceivers { get; set; }

    public virtual DbSet<Message> Messages { get; set; }

    public virtual DbSet<MessageContent> MessageContents { get; set; }

    public virtual DbSet<MessageLog> MessageLogs { get; set; }

    public virtual DbSet<AccountMessage> AccountMessages { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Account>(entity =>
        {
            // Keeps migrations from creating or altering this table while the model still reads
            // it; Account_Receiver, Message, Message_Content and Message_Log are excluded the same
            // way.
            entity.ToTable("Account", t => t.ExcludeFromMigrations());
            entity.Property(e => e.Id).HasColumnName("id");
            entity.Property(e => e.Username).HasColumnName("username").HasMaxLength(255);
        });

        modelBuilder.Entity<AccountReceiver>(entity =>
        {
            entity.ToTable("Account_Receiver", t => t.ExcludeFromMigrations());
            entity.Property(e => e.Id).HasColumnName("id");
            entity.Property(e => e.AccountId).HasColumnName("account_id");
            entity.Property(e => e.Receiver).HasColumnName("receiver").HasMaxLength(255);
        });

        modelBuilder.Entity<Message>(entity =>
        {
            entity.ToTable("Message", t => t.ExcludeFromMigrations());
            entity.Property(e => e.Id).HasColumnName("id");
            entity.Property(e => e.AccountId).HasColumnName("account_id");
            entity.Property(e => e.MessageUuid).HasColumnName("message_uuid").HasMaxLength(64);
            entity.Property(e => e.Direction).HasColumnName("direction").HasMaxLength(3);
            entity.Property(e => e.Status).HasColumnName("status").HasMaxLength(32);
            entity.Property(e => e.Sender).HasColumnName("sender").HasMaxLength(255);
            entity.Property(e => e.Receiver).HasColumnName("receiver").HasMaxLength(255);
            entity.Property(e => e.Channel).HasColumnName("channel").HasMaxLength(64);
            // Same length as AccountMessage.doc_type, into which the triggers copy this column.
            entity.Property(e => e.DocumentTypeId).HasColumnName("document_type_id").HasMaxLength(512);
            entity.Property(e => e.PeppolProcessId).HasColumnName("peppol_process_id").HasMaxLength(512);
            entity.Property(e => e.Received).HasColumnName("received");
            entity.Property(e => e.CreatedDate).HasColumnName("created_date");
            entity.Property(e => e.Stacktrace).HasColumnName("stacktrace");
            // Account has no collection of messages back; AccountId is the foreign key, and by EF
            // convention Account's Id is its key.
            entity.HasOne(e => e.Account).WithMany().HasForeignKey(e => e.AccountId);
            // One-to-one with the key on the content side: MessageContent.MessageId is both its
            // foreign key and its primary key, so a message has at most one content row.
            entity.HasOne(e => e.MessageContent).WithOne().HasForeignKey<MessageContent>(e => e.MessageId);
        });

        modelBuilder.Entity<MessageContent>(entity =>
        {
            entity.ToTable("Message_Content", t => t.ExcludeFromMigrations());
            // The entity has no Id property, so the key is set to MessageId.
            entity.HasKey(e => e.MessageId);
            entity.Property(e => e.MessageId).HasColumnName("message_id");
            entity.Property(e => e.Data).HasColumnName("data");
        });

        modelBuilder.Entity<MessageLog>(entity =>
        {
            entity.ToTable("Message_Log", t => t.ExcludeFromMigrations());
            entity.Property(e => e.Id).HasColumnName("id");
            entity.Property(e => e.MessageId).HasColumnName("message_id");
            entity.Property(e => e.CreatedDate).HasColumnName("created_date");
            entity.Property(e => e.Description).HasColumnName("description");
        });

        // Unlike the tables above, this one is included in migrations, so this mapping must stay
        // in step with the AccountMessages migration, which also creates the triggers that write
        // to it.
        modelBuilder.Entity<AccountMessage>(entity =>
        {
            entity.ToTable("AccountMessage");
            entity.Property(e => e.Id).HasColumnName("id");
            entity.Property(e => e.AccountId).HasColumnName("account_id");
            entity.Property(e => e.MessageUUID).HasColumnName("message_uuid").HasMaxLength(64);
            entity.Property(e => e.Status).HasColumnName("status").HasMaxLength(32);
            entity.Property(e => e.DocType).HasColumnName("doc_type").HasMaxLength(512);
            // Same unique key as the migration's index; it is the key the triggers' ON DUPLICATE
            // KEY UPDATE collides on.
            entity.HasIndex(e => new { e.AccountId, e.MessageUUID }).IsUnique();
        });
    }
}

public class Account
{
    public int Id { get; set; }
    public string Username { get; set; }
}

public class AccountReceiver
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Receiver { get; set; }
}

public class Message
{
    public long Id { get; set; }
    public int AccountId { get; set; }
    public Account Account { get; set; }
    public string MessageUuid { get; set; }
    public string Direction { get; set; }
    public string Status { get; set; }
    public string Sender { get; set; }
    public string Receiver { get; set; }
    public string Channel { get; set; }
    public string DocumentTypeId { get; set; }
    public string PeppolProcessId { get; set; }
    public DateTime Received { get; set; }
    public DateTime CreatedDate { get; set; }
    public string Stacktrace { get; set; }
    public MessageContent MessageContent { get; set; }
}

public class MessageContent
{
    public long MessageId { get; set; }
    /// <summary>
    /// The message's raw stored bytes; no encoding is applied here.
    /// </summary>
    public byte[] Data { get; set; }
}

public class MessageLog
{
    public long Id { get; set; }
    public long MessageId { get; set; }
    public DateTime CreatedDate { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// A notice that a message of the account was added or changed status; the triggers on Message
/// insert it, getUpdates deletes it once handled.
/// </summary>
public class AccountMessage
{
    /// <summary>
    /// Identity value assigned by MySQL on insert; notices can be deleted and re-created, so the
    /// same account and message may get a new Id.
    /// </summary>
    public long Id { get; set; }
    public int AccountId { get; set; }
    public string MessageUUID { get; set; }
    public string Status { get; set; }
    public string DocType { get; set; }
}
