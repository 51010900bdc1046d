/*
 * Moves a numeric state column from the topic table to the meeting table, widens two participant
 * columns on topic, and adds the address, participant, time and topiclist columns to meeting. Up
 * applies the changes and Down undoes them. Neither method reads or copies existing data, so
 * rolling forward or back changes only the schema. BuildTargetModel describes the full entity
 * model as it stands once Up has run, including the flow tables, which this migration does not
 * touch.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace app.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to MyContext. The Migration id is what EF Core
    /// sorts on to decide the order in which migrations run. It is also the key written to the
    /// migrations history table once the migration is applied, so renaming it makes an applied
    /// database look unmigrated.
    /// </summary>
    [DbContext(typeof(MyContext))]
    [Migration("20190917060328_v2")]
    public class v2 : Migration
    {
        /// <summary>
        /// Runs against the schema left by the previous migration. Every step here is independent
        /// of the others, because no step reads the data another one writes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping topic.state discards every stored value in that column. Down re-creates the
            // column but cannot bring those values back.
            migrationBuilder.DropColumn(
                name: "state",
                table: "topic");

            // Raises the limit from 2000 to 4000 characters. Widening keeps existing values as
            // they are, and the column stays nullable. The old* arguments describe the current
            // column so the provider can build the ALTER statement.
            migrationBuilder.AlterColumn<string>(
                name: "participantnames",
                table: "topic",
                maxLength: 4000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 2000,
                oldNullable: true);

            // Same widening for topic.participant. The apply table keeps its 2000-character limits
            // here, as the Apply entity below shows. Those limits are widened in v3.
            migrationBuilder.AlterColumn<string>(
                name: "participant",
                table: "topic",
                maxLength: 4000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 2000,
                oldNullable: true);

            // Nullable, so existing meeting rows get NULL and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "address",
                table: "meeting",
                maxLength: 150,
                nullable: true);

            // With no maxLength, the provider maps this to its unbounded text type. The
            // participant column on topic is capped at 4000 instead.
            migrationBuilder.AddColumn<string>(
                name: "participant",
                table: "meeting",
                nullable: true);

            // A non-nullable column added to a table that may already hold rows needs a value for
            // those rows. defaultValue 0 fills every existing meeting with state 0.
            migrationBuilder.AddColumn<int>(
                name: "state",
                table: "meeting",
                nullable: false,
                defaultValue: 0);

            // Nullable with a 50-character limit, so existing rows get NULL.
            migrationBuilder.AddColumn<string>(
                name: "time",
                table: "meeting",
                maxLength: 50,
                nullable: true);

            // Unbounded and nullable, like meeting.participant above.
            migrationBuilder.AddColumn<string>(
                name: "topiclist",
                table: "meeting",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up. It drops the five meeting columns, narrows the two topic columns back to
        /// 2000, and then re-adds topic.state.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropColumn in this block deletes the data held in that meeting column.
            migrationBuilder.DropColumn(
                name: "address",
                table: "meeting");

            migrationBuilder.DropColumn(
                name: "participant",
                table: "meeting");

            // Any meeting state values set since Up ran are lost here.
            migrationBuilder.DropColumn(
                name: "state",
                table: "meeting");

            migrationBuilder.DropColumn(
                name: "time",
                table: "meeting");

            migrationBuilder.DropColumn(
                name: "topiclist",
                table: "meeting");

            // Narrowing from 4000 back to 2000 requires every stored value to fit in 2000
            // characters. How the database treats longer values depends on the provider.
            migrationBuilder.AlterColumn<string>(
                name: "participantnames",
                table: "topic",
                maxLength: 2000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 4000,
                oldNullable: true);

            // Same narrowing and the same 2000-character precondition for topic.participant.
            migrationBuilder.AlterColumn<string>(
                name: "participant",
                table: "topic",
                maxLength: 2000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 4000,
                oldNullable: true);

            // The column comes back as non-null int. Every topic row receives 0, not the value it
            // held before Up dropped the column.
            migrationBuilder.AddColumn<int>(
                name: "state",
                table: "topic",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Describes every entity, property, length and key as they stand after Up. EF Core reads
        /// this as the migration's target model, so it has to agree with what Up produces.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // MaxIdentifierLength 64 tells EF Core to keep table, column and constraint names it
            // derives within 64 characters.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            // Apply is unchanged by this migration. Its participant and participantnames columns
            // remain at 2000 characters here.
            modelBuilder.Entity("Models.Apply", b =>
                {
                    // ValueGeneratedOnAdd marks the string key as generated when a row is
                    // inserted. The 50-character limit caps its stored length.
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

                    b.Property<string>("flow")
                        .HasMaxLength(50);

                    // Still 2000 after v2. The Topic entity below has 4000 for the same column
                    // names.
                    b.Property<string>("participant")
                        .HasMaxLength(2000);

                    b.Property<string>("participantnames")
                        .HasMaxLength(2000);

                    b.Property<string>("title")
                        .HasMaxLength(250);

                    b.Property<string>("uid")
                        .HasMaxLength(50);

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("apply");
                });

            // Meeting now lists the five columns added in Up, next to the columns it already had:
            // id, create, title, type and wkey.
            modelBuilder.Entity("Models.Meeting", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("address")
                        .HasMaxLength(150);

                    b.Property<long>("create");

                    // No HasMaxLength here, matching the unbounded column that Up adds.
                    b.Property<string>("participant");

                    // A plain int with no default in the model. The default of 0 exists only in
                    // the Up step that fills existing rows.
                    b.Property<int>("state");

                    b.Property<string>("time")
                        .HasMaxLength(50);

                    b.Property<string>("title")
                        .HasMaxLength(250);

                    // Unbounded, matching Up.
                    b.Property<string>("topiclist");

                    b.Property<string>("type")
                        .HasMaxLength(10);

                    b.Property<string>("wkey")
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("meeting");
                });

            // Setting uses wkey as its primary key instead of an id column, and allows it 50
            // characters. The other tables limit their wkey column to 10.
            modelBuilder.Entity("Models.Setting", b =>
                {
                    b.Property<string>("wkey")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("binduserid")
                        .HasMaxLength(50);

                    // The only DateTime property in this model. The create, lastlogin and
                    // prevlogin values are stored as long.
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

                    // A single-column key on wkey, so there can be at most one setting row per
                    // wkey value.
                    b.HasKey("wkey");

                    b.ToTable("setting");
                });

            // Topic no longer has a state property, which matches the DropColumn in Up.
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

                    // 4000, matching the AlterColumn in Up.
                    b.Property<string>("participant")
                        .HasMaxLength(4000);

                    // 4000, matching the other AlterColumn in Up.
                    b.Property<string>("participantnames")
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

            // The three flow entities come from another namespace but live in the same context.
            // They are listed unchanged so that the target model is complete.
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

                    // scheme_content has no length limit, unlike the other text columns of this
                    // entity.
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

                    b.HasKey("id");

                    b.ToTable("flow_instance");
                });

            // flow_scheme is keyed by a 50-character generated string id, like the other flow
            // tables.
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

            // flow_transition is keyed by id. Its instance_id column has the same 50-character
            // width as flow_instance.id, but the model declares no relationship between them.
            modelBuilder.Entity("Wlniao.Flow.Models.FlowTransition", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<long>("create");

                    b.Property<int>("finish");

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
