/*
 * Adds two nullable string columns, workrecord_id and workrecord_list, to flow_instance. Down
 * drops both, leaving the table as the previous migration defined it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace app.Migrations
{
    public partial class AddWorkrecordColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default, and existing flow_instance rows hold
            // null here.
            migrationBuilder.AddColumn<string>(
                name: "workrecord_id",
                table: "flow_instance",
                maxLength: 50,
                nullable: true);

            // Capped at 2000 characters, the same max length the model snapshot gives
            // workrecord_list.
            migrationBuilder.AddColumn<string>(
                name: "workrecord_list",
                table: "flow_instance",
                maxLength: 2000,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "workrecord_id",
                table: "flow_instance");

            migrationBuilder.DropColumn(
                name: "workrecord_list",
                table: "flow_instance");
        }
    }
}
