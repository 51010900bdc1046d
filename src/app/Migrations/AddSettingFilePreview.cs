/*
 * Adds an integer file_preview column to the setting table, and drops it again when the migration
 * is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace app.Migrations
{
    public partial class AddSettingFilePreview : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing setting rows are filled with 0 when it is
            // added.
            migrationBuilder.AddColumn<int>(
                name: "file_preview",
                table: "setting",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "file_preview",
                table: "setting");
        }
    }
}
