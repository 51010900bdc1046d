/*
 * Gives the apply and topic tables a participantothers column of up to 4000 characters each. It
 * also widens the participant and participantnames columns on apply from 2000 to 4000, so that
 * they match the limits v2 set on topic. Up adds and widens; Down drops the two new columns and
 * narrows apply back to 2000. The target model that BuildTargetModel describes differs from v2's
 * only in these apply and topic properties.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models;

namespace app.Migrations
{
    /// <summary>
    /// The Migration id sorts after v2's id, so EF Core applies this migration after v2 and reverts
    /// it before v2.
    /// </summary>
    [DbContext(typeof(MyContext))]
    [Migration("20190917061820_v3")]
    public class v3 : Migration
    {
        /// <summary>
        /// Assumes the schema left by v2, where topic's participant columns are already 4000
        /// characters. Each step touches a different column, so their order does not matter.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing topic rows get NULL and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "participantothers",
                table: "topic",
                maxLength: 4000,
                nullable: true);

            // Widening keeps all existing values. The oldMaxLength of 2000 records the width that
            // v2 left in place for apply.
            migrationBuilder.AlterColumn<string>(
                name: "participantnames",
                table: "apply",
                maxLength: 4000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 2000,
                oldNullable: true);

            // The same widening for apply.participant. After this step, both participant columns
            // on apply match topic's.
            migrationBuilder.AlterColumn<string>(
                name: "participant",
                table: "apply",
                maxLength: 4000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 2000,
                oldNullable: true);

            // Same width and nullability as the topic column added above. This keeps the two
            // tables' participant columns in line with each other.
            migrationBuilder.AddColumn<string>(
                name: "participantothers",
                table: "apply",
                maxLength: 4000,
                nullable: true);
        }

        /// <summary>
        /// Drops the two added columns first, then narrows the apply columns. This returns the
        /// schema to the state described by v2's target model.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes every stored participantothers value on topic. A later Up adds the column
            // back empty.
            migrationBuilder.DropColumn(
                name: "participantothers",
                table: "topic");

            // Same for apply. Its participantothers values are lost.
            migrationBuilder.DropColumn(
                name: "participantothers",
                table: "apply");

            // Narrowing back to 2000 requires every stored participantnames value on apply to fit
            // in 2000 characters. How longer values are handled depends on the provider.
            migrationBuilder.AlterColumn<string>(
                name: "participantnames",
                table: "apply",
                maxLength: 2000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 4000,
                oldNullable: true);

            // Same narrowing and the same precondition for apply.participant.
            migrationBuilder.AlterColumn<string>(
                name: "participant",
                table: "apply",
                maxLength: 2000,
                nullable: true,
                oldClrType: typeof(string),
                oldMaxLength: 4000,
                oldNullable: true);
        }

        /// <summary>
        /// The model after Up. Compared with v2's target model, it adds participantothers to Apply
        /// and Topic and raises Apply's participant columns to 4000.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The same model annotations as in v2. Identifier names stay within 64 characters.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);

            // Apply now carries the 4000-character participant columns and the new
            // participantothers column, so it has the same participant fields as Topic.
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

                    b.Property<string>("files");

                    b.Property<string>("flow")
                        .HasMaxLength(50);

                    // 4000, matching the AlterColumn in Up. In v2's model this was 2000.
                    b.Property<string>("participant")
                        .HasMaxLength(4000);

                    b.Property<string>("participantnames")
                        .HasMaxLength(4000);

                    // Matches the AddColumn on apply in Up.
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

            // Meeting is unchanged from v2's model. participant and topiclist remain unbounded.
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

            // Setting is unchanged. wkey stays its 50-character primary key.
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

            // Topic gains only participantothers. Its other participant columns were already 4000
            // after v2.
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

                    // Matches the AddColumn on topic in Up.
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

            // The flow entities are repeated unchanged from v2 so that this migration's target
            // model stays complete.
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

                    b.HasKey("id");

                    b.ToTable("flow_instance");
                });

            // flow_scheme is unchanged. content has no length limit.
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

            // flow_transition is unchanged. Its id is still the only key declared.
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
