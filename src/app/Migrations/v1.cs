/*
 * Creates and removes the application's first database schema: Up builds seven tables and Down
 * drops the same seven. Each table has a single-column primary key and no foreign keys or indexes,
 * so the tables don't depend on each other in either direction. String columns other than keys
 * allow null, while int, long and DateTime columns are required, matching the property types in
 * BuildTargetModel of this partial class, which must be kept in step with any change made here.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace app.Migrations
{
    public partial class v1 : Migration
    {
        /// <summary>
        /// Runs when the migration is applied and creates the tables in alphabetical order. None of
        /// the tables is created conditionally, so applying this to a database that already holds
        /// one of them fails at that table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // In apply, participant and participantnames each allow up to 2000 characters. files
            // has no maxLength, so the provider chooses an unbounded text type for it. duration
            // and create are NOT NULL.
            migrationBuilder.CreateTable(
                name: "apply",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 10, nullable: true),
                    title = table.Column<string>(maxLength: 250, nullable: true),
                    content = table.Column<string>(maxLength: 500, nullable: true),
                    files = table.Column<string>(nullable: true),
                    flow = table.Column<string>(maxLength: 50, nullable: true),
                    participant = table.Column<string>(maxLength: 2000, nullable: true),
                    participantnames = table.Column<string>(maxLength: 2000, nullable: true),
                    duration = table.Column<int>(nullable: false),
                    department = table.Column<string>(maxLength: 50, nullable: true),
                    uid = table.Column<string>(maxLength: 50, nullable: true),
                    create = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    // The key id is limited to 50 characters, and no default value is declared for
                    // it in the database, so every insert has to supply the id itself.
                    table.PrimaryKey("PK_apply", x => x.id);
                });

            // In flow_instance, scheme_content has no length limit, while the other text columns
            // are bounded between 30 and 500 characters. state, level, finish, create, trigger and
            // sync are all required numbers. scheme_id and previous_id are plain 50-character
            // strings, not foreign keys.
            migrationBuilder.CreateTable(
                name: "flow_instance",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 10, nullable: true),
                    module = table.Column<string>(maxLength: 30, nullable: true),
                    module_id = table.Column<string>(maxLength: 150, nullable: true),
                    module_url = table.Column<string>(maxLength: 150, nullable: true),
                    scheme_id = table.Column<string>(maxLength: 50, nullable: true),
                    scheme_title = table.Column<string>(maxLength: 50, nullable: true),
                    scheme_content = table.Column<string>(nullable: true),
                    code = table.Column<string>(maxLength: 30, nullable: true),
                    title = table.Column<string>(maxLength: 50, nullable: true),
                    description = table.Column<string>(maxLength: 500, nullable: true),
                    create_uid = table.Column<string>(maxLength: 50, nullable: true),
                    activity_id = table.Column<string>(maxLength: 50, nullable: true),
                    state = table.Column<int>(nullable: false),
                    level = table.Column<int>(nullable: false),
                    finish = table.Column<int>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    trigger = table.Column<long>(nullable: false),
                    previous_id = table.Column<string>(maxLength: 50, nullable: true),
                    activity_uidlist = table.Column<string>(maxLength: 500, nullable: true),
                    previous_uidlist = table.Column<string>(maxLength: 500, nullable: true),
                    sync = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by id alone, so nothing in the schema prevents two instances from
                    // sharing the same module and module_id.
                    table.PrimaryKey("PK_flow_instance", x => x.id);
                });

            // In flow_scheme, content is unbounded text. create and update are required long
            // columns, so an inserted row must carry a number in both.
            migrationBuilder.CreateTable(
                name: "flow_scheme",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 10, nullable: true),
                    code = table.Column<string>(maxLength: 30, nullable: true),
                    type = table.Column<string>(maxLength: 10, nullable: true),
                    title = table.Column<string>(maxLength: 50, nullable: true),
                    content = table.Column<string>(nullable: true),
                    create = table.Column<long>(nullable: false),
                    update = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_flow_scheme", x => x.id);
                });

            // In flow_transition, instance_id has the same 50-character length as
            // flow_instance.id, but no foreign key links them. The database therefore accepts ids
            // of instances that don't exist, and dropping or deleting an instance leaves its
            // transition rows in place. from_id and to_id are limited to 30 characters, and
            // remarks is unbounded.
            migrationBuilder.CreateTable(
                name: "flow_transition",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 10, nullable: true),
                    instance_id = table.Column<string>(maxLength: 50, nullable: true),
                    from_id = table.Column<string>(maxLength: 30, nullable: true),
                    from_name = table.Column<string>(maxLength: 30, nullable: true),
                    to_id = table.Column<string>(maxLength: 30, nullable: true),
                    to_name = table.Column<string>(maxLength: 30, nullable: true),
                    state = table.Column<int>(nullable: false),
                    finish = table.Column<int>(nullable: false),
                    create = table.Column<long>(nullable: false),
                    userid = table.Column<string>(maxLength: 30, nullable: true),
                    username = table.Column<string>(maxLength: 30, nullable: true),
                    remarks = table.Column<string>(nullable: true),
                    notice_type = table.Column<int>(nullable: false),
                    notice_time = table.Column<long>(nullable: false),
                    notice_userid = table.Column<string>(maxLength: 50, nullable: true),
                    notice_msgid = table.Column<string>(maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // Each transition row is identified only by its own id, and duplicate
                    // transitions for one instance are not prevented.
                    table.PrimaryKey("PK_flow_transition", x => x.id);
                });

            // In meeting, type is limited to 10 characters and title to 250. topic.meeting is also
            // a 50-character string, but no constraint ties it to this table's id.
            migrationBuilder.CreateTable(
                name: "meeting",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 10, nullable: true),
                    type = table.Column<string>(maxLength: 10, nullable: true),
                    title = table.Column<string>(maxLength: 250, nullable: true),
                    create = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_meeting", x => x.id);
                });

            // In setting, wkey is the primary key and allows 50 characters, whereas every other
            // table caps its wkey column at 10. For example, a 12-character setting key fits here
            // but can't be stored in apply.wkey or topic.wkey. cache is the only DateTime column
            // in the schema, while create, lastlogin and prevlogin are long values, and all four
            // are required.
            migrationBuilder.CreateTable(
                name: "setting",
                columns: table => new
                {
                    wkey = table.Column<string>(maxLength: 50, nullable: false),
                    manager = table.Column<string>(maxLength: 30, nullable: true),
                    password = table.Column<string>(maxLength: 50, nullable: true),
                    organ = table.Column<string>(maxLength: 30, nullable: true),
                    webhost = table.Column<string>(maxLength: 50, nullable: true),
                    binduserid = table.Column<string>(maxLength: 50, nullable: true),
                    ding_corpid = table.Column<string>(maxLength: 30, nullable: true),
                    ding_agentid = table.Column<string>(maxLength: 30, nullable: true),
                    ding_appkey = table.Column<string>(maxLength: 30, nullable: true),
                    ding_secret = table.Column<string>(maxLength: 250, nullable: true),
                    create = table.Column<long>(nullable: false),
                    lastlogin = table.Column<long>(nullable: false),
                    prevlogin = table.Column<long>(nullable: false),
                    cache = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    // One setting row per wkey; inserting a second row with the same wkey violates
                    // PK_setting.
                    table.PrimaryKey("PK_setting", x => x.wkey);
                });

            // In topic, the columns match apply's, except that flow is missing and meeting, source
            // and a required int state are added.
            migrationBuilder.CreateTable(
                name: "topic",
                columns: table => new
                {
                    id = table.Column<string>(maxLength: 50, nullable: false),
                    wkey = table.Column<string>(maxLength: 10, nullable: true),
                    title = table.Column<string>(maxLength: 250, nullable: true),
                    content = table.Column<string>(maxLength: 500, nullable: true),
                    files = table.Column<string>(nullable: true),
                    meeting = table.Column<string>(maxLength: 50, nullable: true),
                    source = table.Column<string>(maxLength: 50, nullable: true),
                    participant = table.Column<string>(maxLength: 2000, nullable: true),
                    participantnames = table.Column<string>(maxLength: 2000, nullable: true),
                    duration = table.Column<int>(nullable: false),
                    department = table.Column<string>(maxLength: 50, nullable: true),
                    uid = table.Column<string>(maxLength: 50, nullable: true),
                    state = table.Column<int>(nullable: false),
                    create = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by id only, so the same meeting value can appear on any number of
                    // topics.
                    table.PrimaryKey("PK_topic", x => x.id);
                });
        }

        /// <summary>
        /// Reverts the migration by dropping every table that Up created, which discards all rows
        /// in them. Because there are no foreign keys between the tables, any drop order works. A
        /// table added to Up also needs a matching DropTable here, or reverting the migration
        /// leaves it in the database.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "apply");

            migrationBuilder.DropTable(
                name: "flow_instance");

            migrationBuilder.DropTable(
                name: "flow_scheme");

            migrationBuilder.DropTable(
                name: "flow_transition");

            migrationBuilder.DropTable(
                name: "meeting");

            migrationBuilder.DropTable(
                name: "setting");

            migrationBuilder.DropTable(
                name: "topic");
        }
    }
}
