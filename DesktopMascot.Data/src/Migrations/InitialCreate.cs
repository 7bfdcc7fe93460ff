/*
 * Builds the whole SQLite schema in one migration: Up creates the tables, then their indexes, then
 * raw-SQL full-text tables and triggers, and Down removes them in dependency order. Guids and
 * DateTimeOffsets are stored as TEXT and bools as INTEGER, so SQL compares and orders those
 * columns as text or numbers. Cascading foreign keys are declared along characters, sessions,
 * turns and messages down to attachments and tool_calls, and from characters to memory facts, so
 * deleting a character is set up to remove everything under it. The embeddings table has no
 * foreign key because its owner is named by a type string and an id, so a trigger removes fact
 * vectors instead.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace DesktopMascot.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each character is a row keyed by a Guid; name is made unique by IX_characters_name
            // further down, while display_name may repeat.
            migrationBuilder.CreateTable(
                name: "characters",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    display_name = table.Column<string>(type: "TEXT", nullable: false),
                    persona = table.Column<string>(type: "TEXT", nullable: false),
                    asset_dir = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_characters", x => x.id);
                });

            // Vectors for any kind of owner sit here, identified by owner_type plus owner_id
            // rather than by a foreign key. dimension counts floats, so a vector of 4 floats has
            // dimension 4 and a 16-byte blob, and norm holds its Euclidean length.
            migrationBuilder.CreateTable(
                name: "embeddings",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    owner_type = table.Column<string>(type: "TEXT", nullable: false),
                    owner_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    model_id = table.Column<string>(type: "TEXT", nullable: false),
                    dimension = table.Column<int>(type: "INTEGER", nullable: false),
                    vector = table.Column<byte[]>(type: "BLOB", nullable: false),
                    norm = table.Column<double>(type: "REAL", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_embeddings", x => x.id);
                });

            // One row per global name, since the name is the primary key; a second insert with the
            // same name is refused.
            migrationBuilder.CreateTable(
                name: "script_globals",
                columns: table => new
                {
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    value_type = table.Column<int>(type: "INTEGER", nullable: false),
                    value_text = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_script_globals", x => x.name);
                });

            // Counters of requests, tokens and estimated cost; the unique index on date,
            // provider_id and model_id further down allows only one row per day for each provider
            // and model pair.
            migrationBuilder.CreateTable(
                name: "usage_records",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    provider_id = table.Column<string>(type: "TEXT", nullable: false),
                    model_id = table.Column<string>(type: "TEXT", nullable: false),
                    request_count = table.Column<int>(type: "INTEGER", nullable: false),
                    input_tokens = table.Column<long>(type: "INTEGER", nullable: false),
                    output_tokens = table.Column<long>(type: "INTEGER", nullable: false),
                    cache_read_tokens = table.Column<long>(type: "INTEGER", nullable: false),
                    cache_write_tokens = table.Column<long>(type: "INTEGER", nullable: false),
                    estimated_cost_usd = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_usage_records", x => x.id);
                });

            // Window position and visibility keyed by object_name, so each named object has at
            // most one saved state.
            migrationBuilder.CreateTable(
                name: "window_states",
                columns: table => new
                {
                    object_name = table.Column<string>(type: "TEXT", nullable: false),
                    x = table.Column<int>(type: "INTEGER", nullable: false),
                    y = table.Column<int>(type: "INTEGER", nullable: false),
                    is_visible = table.Column<bool>(type: "INTEGER", nullable: false),
                    updated_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_window_states", x => x.object_name);
                });

            // Sessions belong to a character; ended_at, deleted_at, title and summary may stay
            // null, while summary_state is always an integer.
            migrationBuilder.CreateTable(
                name: "sessions",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    character_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    started_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ended_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    deleted_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    title = table.Column<string>(type: "TEXT", nullable: true),
                    summary = table.Column<string>(type: "TEXT", nullable: true),
                    summary_state = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sessions", x => x.id);
                    // Deleting a character deletes its sessions, and the turns and messages
                    // foreign keys below carry the delete further down.
                    table.ForeignKey(
                        name: "FK_sessions_characters_character_id",
                        column: x => x.character_id,
                        principalTable: "characters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // turn_index orders turns within a session, and the unique index on session_id and
            // turn_index rejects two turns with the same index in one session.
            migrationBuilder.CreateTable(
                name: "turns",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    session_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    turn_index = table.Column<int>(type: "INTEGER", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    deleted_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_turns", x => x.id);
                    table.ForeignKey(
                        name: "FK_turns_sessions_session_id",
                        column: x => x.session_id,
                        principalTable: "sessions",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // seq orders messages within a turn, with turn_id and seq unique together; content is
            // the text that messages_fts indexes through the triggers at the end of Up, and
            // provider_id and model_id may be null.
            migrationBuilder.CreateTable(
                name: "messages",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    turn_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    seq = table.Column<int>(type: "INTEGER", nullable: false),
                    role = table.Column<int>(type: "INTEGER", nullable: false),
                    content = table.Column<string>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    provider_id = table.Column<string>(type: "TEXT", nullable: true),
                    model_id = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_messages", x => x.id);
                    table.ForeignKey(
                        name: "FK_messages_turns_turn_id",
                        column: x => x.turn_id,
                        principalTable: "turns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An attachment stores only a path; its row goes when its message is deleted, and
            // nothing in this schema touches the file itself.
            migrationBuilder.CreateTable(
                name: "attachments",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    message_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    path = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_attachments", x => x.id);
                    table.ForeignKey(
                        name: "FK_attachments_messages_message_id",
                        column: x => x.message_id,
                        principalTable: "messages",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Facts belong to a character and may point at the message they came from; expired_at,
            // last_used_at and deleted_at start null, and MemoryRepository counts a fact as active
            // only while both expired_at and deleted_at are null.
            migrationBuilder.CreateTable(
                name: "memory_facts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    character_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    kind = table.Column<string>(type: "TEXT", nullable: false),
                    content = table.Column<string>(type: "TEXT", nullable: false),
                    confidence = table.Column<double>(type: "REAL", nullable: false),
                    importance = table.Column<int>(type: "INTEGER", nullable: false),
                    pinned = table.Column<bool>(type: "INTEGER", nullable: false),
                    source_message_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    created_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    expired_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    last_used_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    deleted_at = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_memory_facts", x => x.id);
                    table.ForeignKey(
                        name: "FK_memory_facts_characters_character_id",
                        column: x => x.character_id,
                        principalTable: "characters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull rather than Cascade: deleting the source message keeps the fact and
                    // only clears source_message_id, which is why that column is nullable.
                    table.ForeignKey(
                        name: "FK_memory_facts_messages_source_message_id",
                        column: x => x.source_message_id,
                        principalTable: "messages",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A tool call keeps its arguments as one JSON string and is removed with its message.
            migrationBuilder.CreateTable(
                name: "tool_calls",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    message_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    arguments_json = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tool_calls", x => x.id);
                    table.ForeignKey(
                        name: "FK_tool_calls_messages_message_id",
                        column: x => x.message_id,
                        principalTable: "messages",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Single-column indexes on the foreign keys speed lookups by parent and cascade
            // deletes; messages and turns get none of their own because their composite unique
            // indexes start with the foreign-key column.
            migrationBuilder.CreateIndex(
                name: "IX_attachments_message_id",
                table: "attachments",
                column: "message_id");

            migrationBuilder.CreateIndex(
                name: "IX_characters_name",
                table: "characters",
                column: "name",
                unique: true);

            // One vector per owner per model: storing the same owner again under the same model id
            // violates this index, while a different model id adds a second row.
            migrationBuilder.CreateIndex(
                name: "IX_embeddings_owner_type_owner_id_model_id",
                table: "embeddings",
                columns: new[] { "owner_type", "owner_id", "model_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_memory_facts_character_id",
                table: "memory_facts",
                column: "character_id");

            migrationBuilder.CreateIndex(
                name: "IX_memory_facts_source_message_id",
                table: "memory_facts",
                column: "source_message_id");

            migrationBuilder.CreateIndex(
                name: "IX_messages_turn_id_seq",
                table: "messages",
                columns: new[] { "turn_id", "seq" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sessions_character_id",
                table: "sessions",
                column: "character_id");

            migrationBuilder.CreateIndex(
                name: "IX_tool_calls_message_id",
                table: "tool_calls",
                column: "message_id");

            migrationBuilder.CreateIndex(
                name: "IX_turns_session_id_turn_index",
                table: "turns",
                columns: new[] { "session_id", "turn_index" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_usage_records_date_provider_id_model_id",
                table: "usage_records",
                columns: new[] { "date", "provider_id", "model_id" },
                unique: true);

            // Full-text tables use the trigram tokenizer, since Japanese has no spaces between words.
            // messages_fts mirrors messages.content through the triggers below; facts_fts is
            // written by FtsIndex, and a deleted fact's full-text row and vectors go through
            // memory_facts_ad (fact_id holds the lower-case text of the id).
            migrationBuilder.Sql("CREATE VIRTUAL TABLE messages_fts USING fts5(content, content='messages', content_rowid='rowid', tokenize='trigram');");
            // An external-content FTS5 table stores only the index, so every write to messages
            // must be mirrored. This trigger indexes the new row under the message's implicit
            // rowid, which exists because the table's primary key is TEXT.
            migrationBuilder.Sql("CREATE TRIGGER messages_fts_ai AFTER INSERT ON messages BEGIN INSERT INTO messages_fts(rowid, content) VALUES (new.rowid, new.content); END;");
            // Removing from an external-content table takes the special 'delete' insert with the
            // old rowid and the old content, so FTS5 can drop exactly the tokens it had indexed.
            migrationBuilder.Sql("CREATE TRIGGER messages_fts_ad AFTER DELETE ON messages BEGIN INSERT INTO messages_fts(messages_fts, rowid, content) VALUES ('delete', old.rowid, old.content); END;");
            // An update is the delete of the old text followed by the insert of the new one;
            // without the delete, the old trigrams would still match the row.
            migrationBuilder.Sql("CREATE TRIGGER messages_fts_au AFTER UPDATE ON messages BEGIN INSERT INTO messages_fts(messages_fts, rowid, content) VALUES ('delete', old.rowid, old.content); INSERT INTO messages_fts(rowid, content) VALUES (new.rowid, new.content); END;");
            // facts_fts keeps its own copy of each fact's text, and fact_id is stored UNINDEXED,
            // so MATCH searches content only.
            migrationBuilder.Sql("CREATE VIRTUAL TABLE facts_fts USING fts5(fact_id UNINDEXED, content, tokenize='trigram');");
            // The text stored in memory_facts.id can differ in case from Guid.ToString(), and
            // lower() makes it equal to what FtsIndex writes; the literal 'memory_fact' must stay
            // equal to MemoryRepository.OwnerType, or fact vectors survive their fact.
            migrationBuilder.Sql("CREATE TRIGGER memory_facts_ad AFTER DELETE ON memory_facts BEGIN DELETE FROM facts_fts WHERE fact_id = lower(old.id); DELETE FROM embeddings WHERE owner_type = 'memory_fact' AND owner_id = old.id; END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Triggers go first because they fire on writes to messages, and the full-text tables
            // are dropped before the tables they index. IF EXISTS lets the rollback run even when
            // these raw-SQL objects were never created.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS memory_facts_ad;");
            // Dropping messages_fts, an external-content table, removes only the index and leaves
            // messages and its rows in place.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS messages_fts_ai; DROP TRIGGER IF EXISTS messages_fts_ad; DROP TRIGGER IF EXISTS messages_fts_au; DROP TABLE IF EXISTS messages_fts; DROP TABLE IF EXISTS facts_fts;");

            // Tables no other table references go first: attachments and tool_calls reference
            // messages, and memory_facts references both messages and characters, so these must be
            // gone before their parents.
            migrationBuilder.DropTable(
                name: "attachments");

            migrationBuilder.DropTable(
                name: "embeddings");

            migrationBuilder.DropTable(
                name: "memory_facts");

            migrationBuilder.DropTable(
                name: "script_globals");

            migrationBuilder.DropTable(
                name: "tool_calls");

            migrationBuilder.DropTable(
                name: "usage_records");

            migrationBuilder.DropTable(
                name: "window_states");

            // Messages, turns, sessions and characters go last, children before parents, so no
            // foreign key still points at a dropped table.
            migrationBuilder.DropTable(
                name: "messages");

            migrationBuilder.DropTable(
                name: "turns");

            migrationBuilder.DropTable(
                name: "sessions");

            migrationBuilder.DropTable(
                name: "characters");
        }
    }
}
