/*
 * Creates the AccountMessage notice table in the Oxalis MySQL schema and installs two triggers on
 * Message that keep it filled; Down removes both. The unique index on account and message UUID
 * turns each trigger's insert into an upsert. A message that is inserted and then changes status
 * several times therefore still leaves a single row, holding the latest status.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GarlaVia.Models.OxalisContext.Migrations
{
    /// <inheritdoc />
    public partial class AccountMessages : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "AccountMessage",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    account_id = table.Column<int>(type: "int", nullable: false),
                    message_uuid = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    doc_type = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountMessage", x => x.id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // This index must exist before the triggers fire, because ON DUPLICATE KEY UPDATE only
            // updates when this unique key collides; without it every status change would add
            // another row.
            migrationBuilder.CreateIndex(
                name: "IX_AccountMessage_account_id_message_uuid",
                table: "AccountMessage",
                columns: new[] { "account_id", "message_uuid" },
                unique: true);

            // A message inserted, or whose status changes, leaves one notice per account and
            // message, holding the latest status.
            migrationBuilder.Sql(
                "CREATE TRIGGER Message_AccountMessage_Insert AFTER INSERT ON Message FOR EACH ROW " +
                "INSERT INTO AccountMessage (account_id, message_uuid, status, doc_type) " +
                "VALUES (NEW.account_id, NEW.message_uuid, NEW.status, NEW.document_type_id) " +
                "ON DUPLICATE KEY UPDATE status = VALUES(status), doc_type = VALUES(doc_type)");
            // The <=> comparison is null-safe, so NULL to a value counts as a change, while an
            // update that leaves status alone selects no row from DUAL and writes nothing.
            // Example: account 3, message X, status RECEIVED and then DELIVERED leaves one row
            // with DELIVERED; if that row was deleted in between, a new one is inserted.
            migrationBuilder.Sql(
                "CREATE TRIGGER Message_AccountMessage_Update AFTER UPDATE ON Message FOR EACH ROW " +
                "INSERT INTO AccountMessage (account_id, message_uuid, status, doc_type) " +
                "SELECT NEW.account_id, NEW.message_uuid, NEW.status, NEW.document_type_id FROM DUAL " +
                "WHERE NOT (NEW.status <=> OLD.status) " +
                "ON DUPLICATE KEY UPDATE status = VALUES(status), doc_type = VALUES(doc_type)");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The triggers are dropped before the table they write into.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS Message_AccountMessage_Insert");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS Message_AccountMessage_Update");

            migrationBuilder.DropTable(
                name: "AccountMessage");
        }
    }
}
