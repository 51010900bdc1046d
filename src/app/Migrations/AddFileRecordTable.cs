using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace app.Migrations
{
    /// <summary>
    /// The Migration id is the key EF Core stores in its history table and sorts by to decide
    /// order. Renaming it makes EF treat this step as new and not yet applied. The DbContext
    /// attribute ties the step to MyContext, so only that context's migrations pick it up.
    /// </summary>
    [DbContext(typeof(MyContext))]
    [Migration("20190919092234_v6")]
    public class AddFileRecordTable : Migration
    {
        /// <summary>
        /// This only adds the filerecord table and touches no existing table, so it can run against
        /// a database already at the previous step without moving any data.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // key is the only required text column. size, upload and delete are non-nullable
            // longs, so every row must carry a number for each, and rows written through the
            // entity get 0 for any left unset. name and media_id may be null.
            migrationBuilder.CreateTable(
                name: "filerecord",
                columns: table => new
                {
                    key = table.Column<string>(maxLength: 50, nullable: false),
                    name = table.Column<string>(maxLength: 250, nullable: true),
                    delete = table.Column<long>(nullable: false),
                    media_id = table.Column<string>(maxLength: 100, nullable: true),
                    size = table.Column<long>(nullable: false),
                    upload = table.Column<long>(nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on key rejects duplicate and null keys, so two records can
                    // never share a key. It also caps key at the 50 characters declared above.
                    table.PrimaryKey("PK_filerecord", x => x.key);
                });
        }

        /// <summary>
        /// Rolling back drops the whole table, and every stored file record goes with it. Nothing
        /// is copied out first, so export the rows beforehand if they are still needed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "filerecord");
        }

        /// <summary>
        /// This is the snapshot of the complete model as it stands after this step, not just the
        /// new table. EF Core diffs the next migration against it, so it must match the entity
        /// classes. Editing it by hand without changing those classes makes the next generated
        /// migration add or drop the wrong things.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // MaxIdentifierLength 64 matches the MySQL limit on table, column and key names.
            // Longer generated names get shortened to fit it.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            // Apply mirrors Topic field for field, except that it has flow where Topic has meeting
            // and source. Changes meant for both tables have to be made in both entities.
            modelBuilder.Entity("Models.Apply", b =>
                {
                    // The text keys here are marked as generated on add. EF Core fills in a value
                    // when a new entity is added with no key set, so callers may leave id empty on
                    // insert.
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("content")
                        .HasMaxLength(500);

                    b.Property<long>("create");

                    b.Property<string>("department")
                        .HasMaxLength(50);

                    b.Property<int>("duration");

                    // Properties with no max length, such as files, participant, topiclist,
                    // scheme_content and remarks, map to unbounded text. Those with a length map
                    // to sized varchar columns, and the database rejects or cuts values that are
                    // too long.
                    b.Property<string>("files");

                    b.Property<string>("flow")
                        .HasMaxLength(50);

                    // The participant fields allow up to 4000 characters each, larger than any
                    // other sized column here. Shrinking them in a later step can fail or cut data
                    // on rows that are already long.
                    b.Property<string>("participant")
                        .HasMaxLength(4000);

                    b.Property<string>("participantnames")
                        .HasMaxLength(4000);

                    b.Property<string>("participantothers")
                        .HasMaxLength(4000);

                    b.Property<string>("title")
                        .HasMaxLength(250);

                    b.Property<string>("uid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("apply");
                });

            // This matches the table made in Up. Its column limits must stay the same as there, or
            // the next migration will contain an unintended alter.
            modelBuilder.Entity("Models.FileRecord", b =>
                {
                    b.Property<string>("key")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("delete");

                    b.Property<string>("media_id")
                        .HasMaxLength(100);

                    b.Property<string>("name")
                        .HasMaxLength(250);

                    b.Property<long>("size");

                    b.Property<long>("upload");

                    b.HasKey("key");

                    b.ToTable("filerecord");
                });

            modelBuilder.Entity("Models.Meeting", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("address")
                        .HasMaxLength(150);

                    b.Property<long>("create");

                    b.Property<string>("participant");

                    b.Property<int>("state");

                    b.Property<string>("time")
                        .HasMaxLength(50);

                    b.Property<string>("title")
                        .HasMaxLength(250);

                    b.Property<string>("topiclist");

                    b.Property<string>("type")
                        .HasMaxLength(10);

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("meeting");
                });

            modelBuilder.Entity("Models.Setting", b =>
                {
                    // Setting is keyed by wkey at up to 50 characters, while every other table
                    // stores wkey at 10. Values longer than 10 cannot be saved in those other
                    // tables.
                    b.Property<string>("wkey")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("binduserid")
                        .HasMaxLength(50);

                    // cache is the only DateTime here. All other time fields are stored as long
                    // numbers, so they cannot be compared directly with it.
                    b.Property<DateTime>("cache");

                    b.Property<long>("create");

                    b.Property<string>("ding_agentid")
                        .HasMaxLength(30);

                    b.Property<string>("ding_appkey")
                        .HasMaxLength(30);

                    b.Property<string>("ding_corpid")
                        .HasMaxLength(30);

                    b.Property<string>("ding_secret")
                        .HasMaxLength(250);

                    b.Property<int>("file_preview");

                    b.Property<long>("lastlogin");

                    b.Property<string>("manager")
                        .HasMaxLength(30);

                    b.Property<string>("organ")
                        .HasMaxLength(30);

                    b.Property<string>("password")
                        .HasMaxLength(50);

                    b.Property<long>("prevlogin");

                    b.Property<string>("webhost")
                        .HasMaxLength(50);

                    b.HasKey("wkey");

                    b.ToTable("setting");
                });

            modelBuilder.Entity("Models.Topic", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("content")
                        .HasMaxLength(500);

                    b.Property<long>("create");

                    b.Property<string>("department")
                        .HasMaxLength(50);

                    b.Property<int>("duration");

                    b.Property<string>("files");

                    b.Property<string>("meeting")
                        .HasMaxLength(50);

                    b.Property<string>("participant")
                        .HasMaxLength(4000);

                    b.Property<string>("participantnames")
                        .HasMaxLength(4000);

                    b.Property<string>("participantothers")
                        .HasMaxLength(4000);

                    b.Property<string>("source")
                        .HasMaxLength(50);

                    b.Property<string>("title")
                        .HasMaxLength(250);

                    b.Property<string>("uid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("topic");
                });

            // The three Flow tables belong to the Wlniao.Flow library's entities. They appear
            // because MyContext maps them, and their shape follows that library's classes.
            modelBuilder.Entity("Wlniao.Flow.Models.FlowInstance", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("activity_id")
                        .HasMaxLength(50);

                    b.Property<string>("activity_uidlist")
                        .HasMaxLength(500);

                    b.Property<string>("code")
                        .HasMaxLength(30);

                    b.Property<long>("create");

                    b.Property<string>("create_uid")
                        .HasMaxLength(50);

                    b.Property<string>("description")
                        .HasMaxLength(500);

                    b.Property<int>("finish");

                    b.Property<int>("level");

                    b.Property<string>("module")
                        .HasMaxLength(30);

                    b.Property<string>("module_id")
                        .HasMaxLength(150);

                    b.Property<string>("module_url")
                        .HasMaxLength(150);

                    b.Property<string>("previous_id")
                        .HasMaxLength(50);

                    b.Property<string>("previous_uidlist")
                        .HasMaxLength(500);

                    b.Property<string>("scheme_content");

                    b.Property<string>("scheme_id")
                        .HasMaxLength(50);

                    b.Property<string>("scheme_title")
                        .HasMaxLength(50);

                    b.Property<int>("state");

                    b.Property<long>("sync");

                    b.Property<string>("title")
                        .HasMaxLength(50);

                    b.Property<long>("trigger");

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.Property<string>("workrecord_id")
                        .HasMaxLength(50);

                    b.Property<string>("workrecord_list")
                        .HasMaxLength(2000);

                    b.HasKey("id");

                    b.ToTable("flow_instance");
                });

            modelBuilder.Entity("Wlniao.Flow.Models.FlowScheme", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("code")
                        .HasMaxLength(30);

                    b.Property<string>("content");

                    b.Property<long>("create");

                    b.Property<string>("title")
                        .HasMaxLength(50);

                    b.Property<string>("type")
                        .HasMaxLength(10);

                    b.Property<long>("update");

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("flow_scheme");
                });

            modelBuilder.Entity("Wlniao.Flow.Models.FlowTransition", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<int>("finish");

                    // from_id and to_id hold at most 30 characters, while instance ids hold 50.
                    b.Property<string>("from_id")
                        .HasMaxLength(30);

                    b.Property<string>("from_name")
                        .HasMaxLength(30);

                    b.Property<string>("instance_id")
                        .HasMaxLength(50);

                    b.Property<string>("notice_msgid")
                        .HasMaxLength(50);

                    b.Property<long>("notice_time");

                    b.Property<int>("notice_type");

                    b.Property<string>("notice_userid")
                        .HasMaxLength(50);

                    b.Property<string>("remarks");

                    b.Property<int>("state");

                    b.Property<string>("to_id")
                        .HasMaxLength(30);

                    b.Property<string>("to_name")
                        .HasMaxLength(30);

                    b.Property<string>("userid")
                        .HasMaxLength(30);

                    b.Property<string>("username")
                        .HasMaxLength(30);

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("flow_transition");
                });
        }
    }
}
