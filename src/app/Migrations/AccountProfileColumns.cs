/*
 * Narrows the account table's userid column from 250 to 50 characters and adds avatar, lastlogin
 * and username columns. Down undoes each of these steps. The Entity Framework Core migrations
 * runner applies migrations in migration-id order. This one runs after AddAccountTable, whose id
 * sorts earlier and which created account with a 250-character userid. BuildTargetModel records
 * the whole model as it stands once Up has run, so it has to keep matching what Up leaves in the
 * database.
 */
using System;
using Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace app.Migrations
{
    /// <summary>
    /// The two attributes bind this migration to MyContext and give the id the runner sorts by.
    /// Changing the id changes where the migration falls in the order and how it is recorded as
    /// applied.
    /// </summary>
    [DbContext(typeof(MyContext))]
    [Migration("20190927031902_v8")]
    public class AccountProfileColumns : Migration
    {
        /// <summary>
        /// Steps run in the order written: userid is narrowed first, then three columns are added.
        /// Any userid already longer than 50 characters no longer fits the narrowed column, so this
        /// step depends on existing rows being short enough.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // oldClrType and oldMaxLength describe the column as AddAccountTable left it (string,
            // 250) so the provider can form the alteration. Nullable stays false both before and
            // after.
            migrationBuilder.AlterColumn<string>(
                name: "userid",
                table: "account",
                maxLength: 50,
                nullable: false,
                oldClrType: typeof(string),
                oldMaxLength: 250);

            // avatar is nullable, so rows already in the table simply get null and no default is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "avatar",
                table: "account",
                maxLength: 250,
                nullable: true);

            // lastlogin is non-nullable, so every row present when this runs needs a value.
            // defaultValue 0L supplies it, and existing rows read 0 until the application writes
            // something else.
            migrationBuilder.AddColumn<long>(
                name: "lastlogin",
                table: "account",
                nullable: false,
                defaultValue: 0L);

            // username is nullable like avatar and capped at 50 characters, the same width userid
            // gets above.
            migrationBuilder.AddColumn<string>(
                name: "username",
                table: "account",
                maxLength: 50,
                nullable: true);
        }

        /// <summary>
        /// Down reverses Up in mirrored order: the added columns are dropped first, then userid is
        /// widened back to 250. Data in avatar, lastlogin and username is lost on the way down,
        /// while widening cannot lose any userid value.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "avatar",
                table: "account");

            migrationBuilder.DropColumn(
                name: "lastlogin",
                table: "account");

            migrationBuilder.DropColumn(
                name: "username",
                table: "account");

            // Widening passes the current width (50) as oldMaxLength and the target width (250) as
            // maxLength, the exact swap of the Up call.
            migrationBuilder.AlterColumn<string>(
                name: "userid",
                table: "account",
                maxLength: 250,
                nullable: false,
                oldClrType: typeof(string),
                oldMaxLength: 50);
        }

        /// <summary>
        /// Describes every entity in the model after this migration, not only account. The Account
        /// block is the only one that differs from the target model in AddAccountTable; all the
        /// others are carried unchanged.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Model-wide annotations: a product version string and a 64-character ceiling on
            // identifier names for the relational provider.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            // Account now has avatar (250), lastlogin, username (50) and a 50-character userid,
            // matching what Up leaves. Properties appear in alphabetical order, which need not
            // match the column order in the table.
            modelBuilder.Entity("Models.Account", b =>
                {
                    b.Property<string>("id")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("avatar")
                        .HasMaxLength(250);

                    // create and lastlogin are long integers with no nullability mark, so the
                    // model treats them as required non-null columns.
                    b.Property<long>("create");

                    b.Property<long>("lastlogin");

                    b.Property<string>("qrtoken")
                        .HasMaxLength(50);

                    b.Property<string>("taskid")
                        .HasMaxLength(50);

                    // userid and wkey are the only account strings marked IsRequired; every other
                    // string property here is nullable.
                    b.Property<string>("userid")
                        .IsRequired()
                        .HasMaxLength(50);

                    b.Property<string>("username")
                        .HasMaxLength(50);

                    // wkey on account is capped at 10 characters, as on every other table except
                    // setting, where wkey is the key and allows 50.
                    b.Property<string>("wkey")
                        .IsRequired()
                        .HasMaxLength(10);

                    b.HasKey("id");

                    b.ToTable("account");
                });

            // Apply and Topic share most columns with the same widths (content 500, the three
            // participant columns 4000, title 250). Topic adds meeting and source, while Apply has
            // flow instead.
            modelBuilder.Entity("Models.Apply", b =>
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

                    // files has no length cap in the model, unlike the neighbouring strings.
                    b.Property<string>("files");

                    b.Property<string>("flow")
                        .HasMaxLength(50);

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

            // FileRecord is keyed by key rather than id; delete, size and upload are long
            // integers.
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

                    // participant and topiclist on Meeting have no length cap, while Apply and
                    // Topic cap their participant columns at 4000.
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

            // Setting is the only entity keyed by wkey, so it holds at most one row per wkey
            // value. cache is its only DateTime property, while every other time-like property in
            // the model, such as create, lastlogin and prevlogin, is a long.
            modelBuilder.Entity("Models.Setting", b =>
                {
                    b.Property<string>("wkey")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50);

                    b.Property<string>("binduserid")
                        .HasMaxLength(50);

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

            // The three flow entities sit in another namespace but are mapped by the same context
            // into the flow_instance, flow_scheme and flow_transition tables.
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

                    // scheme_content has no cap, unlike scheme_id and scheme_title at 50.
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

                    // workrecord_list allows 2000 characters, the widest capped column in this
                    // entity.
                    b.Property<string>("workrecord_list")
                        .HasMaxLength(2000);

                    b.HasKey("id");

                    b.ToTable("flow_instance");
                });

            // FlowScheme carries both create and update as longs, and its content has no length
            // cap.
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

            // from_id, to_id, userid and username are capped at 30 here, narrower than the 50 used
            // for userid and username on account. remarks is uncapped.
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
#pragma warning restore 612, 618
        }
    }
}
