/*
 * Maps the mascot's entities to SQLite tables: characters own sessions and memory facts, sessions
 * own turns, turns own messages, and messages own tool calls and attachments. OnModelCreating
 * names the tables, wires the relationships without navigation properties, adds the unique
 * indexes, and finally renames every column to snake_case.
 */
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data;

public sealed class MascotDbContext(DbContextOptions<MascotDbContext> options) : DbContext(options)
{
    public DbSet<CharacterEntity> Characters => Set<CharacterEntity>();
    public DbSet<SessionEntity> Sessions => Set<SessionEntity>();
    public DbSet<TurnEntity> Turns => Set<TurnEntity>();
    public DbSet<MessageEntity> Messages => Set<MessageEntity>();
    public DbSet<ToolCallEntity> ToolCalls => Set<ToolCallEntity>();
    public DbSet<AttachmentEntity> Attachments => Set<AttachmentEntity>();
    public DbSet<MemoryFactEntity> MemoryFacts => Set<MemoryFactEntity>();
    public DbSet<EmbeddingEntity> Embeddings => Set<EmbeddingEntity>();
    public DbSet<ScriptGlobalEntity> ScriptGlobals => Set<ScriptGlobalEntity>();
    public DbSet<WindowStateEntity> WindowStates => Set<WindowStateEntity>();
    public DbSet<UsageRecordEntity> UsageRecords => Set<UsageRecordEntity>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<CharacterEntity>().ToTable("characters");
        b.Entity<SessionEntity>().ToTable("sessions");
        b.Entity<TurnEntity>().ToTable("turns");
        b.Entity<MessageEntity>().ToTable("messages");
        b.Entity<ToolCallEntity>().ToTable("tool_calls");
        b.Entity<AttachmentEntity>().ToTable("attachments");
        b.Entity<MemoryFactEntity>().ToTable("memory_facts");
        b.Entity<EmbeddingEntity>().ToTable("embeddings");
        // Script globals are keyed by Name and window states by ObjectName; the other entities
        // take EF Core's conventional key.
        b.Entity<ScriptGlobalEntity>().ToTable("script_globals").HasKey(x => x.Name);
        b.Entity<WindowStateEntity>().ToTable("window_states").HasKey(x => x.ObjectName);
        b.Entity<UsageRecordEntity>().ToTable("usage_records");

        // Relationships are declared without navigation properties on either side. Deleting a
        // session cascades through its turns, their messages, and those messages' tool calls and
        // attachments.
        b.Entity<SessionEntity>().HasOne<CharacterEntity>().WithMany().HasForeignKey(x => x.CharacterId);
        b.Entity<TurnEntity>().HasOne<SessionEntity>().WithMany().HasForeignKey(x => x.SessionId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<MessageEntity>().HasOne<TurnEntity>().WithMany().HasForeignKey(x => x.TurnId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<ToolCallEntity>().HasOne<MessageEntity>().WithMany().HasForeignKey(x => x.MessageId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<AttachmentEntity>().HasOne<MessageEntity>().WithMany().HasForeignKey(x => x.MessageId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<MemoryFactEntity>().HasOne<CharacterEntity>().WithMany().HasForeignKey(x => x.CharacterId);
        // Removing a source message keeps the memory fact and only clears SourceMessageId.
        b.Entity<MemoryFactEntity>().HasOne<MessageEntity>().WithMany().HasForeignKey(x => x.SourceMessageId).OnDelete(DeleteBehavior.SetNull);

        b.Entity<CharacterEntity>().HasIndex(x => x.Name).IsUnique();
        // These indexes enforce one turn per index within a session, one message per Seq within a
        // turn, one embedding per owner and model, and one usage row per date, provider and model.
        b.Entity<TurnEntity>().HasIndex(x => new { x.SessionId, x.TurnIndex }).IsUnique();
        b.Entity<MessageEntity>().HasIndex(x => new { x.TurnId, x.Seq }).IsUnique();
        b.Entity<EmbeddingEntity>().HasIndex(x => new { x.OwnerType, x.OwnerId, x.ModelId }).IsUnique();
        b.Entity<UsageRecordEntity>().HasIndex(x => new { x.Date, x.ProviderId, x.ModelId }).IsUnique();

        // This runs after all other configuration, so it renames the columns of every property
        // mapped above, including foreign keys.
        foreach (var entity in b.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                property.SetColumnName(ToSnakeCase(property.Name));
            }
        }
    }

    /// <summary>
    /// Inserts an underscore before each uppercase letter except the first, then lowercases the
    /// whole name. For example, "SourceMessageId" becomes "source_message_id" and "URL" becomes
    /// "u_r_l".
    /// </summary>
    private static string ToSnakeCase(string value)
    {
        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (i > 0 && char.IsUpper(value[i])) builder.Append('_');
            builder.Append(char.ToLowerInvariant(value[i]));
        }
        return builder.ToString();
    }
}
