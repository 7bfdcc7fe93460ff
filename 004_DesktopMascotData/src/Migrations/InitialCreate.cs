using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace DesktopMascot.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Triggers go first because they fire on writes to messages, and the full-text tables
            // are dropped before the tables they index. IF EXISTS lets the rollback run even when
            // these raw-SQL objects were never created.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS messages_fts_ai; DROP TRIGGER IF EXISTS messages_fts_ad; DROP TRIGGER IF EXISTS messages_fts_au; DROP TABLE IF EXISTS messages_fts; DROP TABLE IF EXISTS facts_fts;");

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
