/*
 * Records the database shape that the latest migration expects, so the migrations tooling can
 * compare it with the model built from MyContext and write only the differences into the next
 * migration. BuildModel declares each entity by its type name as a string, then its columns with
 * types, length limits and nullability, then its primary key and table name. No relationships or
 * indexes are declared, so tables that share columns such as wkey are not linked by foreign keys.
 * Hand edits here change what the next migration treats as already applied.
 */
using System;
using Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
 
 
namespace app.Migrations
{
    /// <summary>
    /// The attribute binds this snapshot to MyContext, so the tooling picks it up for that context
    /// and no other.
    /// </summary>
    [DbContext(typeof(MyContext))]
    class MyContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Called by the migrations infrastructure, not by application code, to rebuild the
        /// recorded model before diffing.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {

            // An identifier limit of 64 makes the tooling shorten any generated table, key or
            // constraint name longer than 64 characters.
            modelBuilder.HasAnnotation("ProductVersion", "2.2.0-rtm-35687")
                .HasAnnotation("Relational:MaxIdentifierLength", 64);


            // Entities are named by string rather than by CLR type, so this snapshot keeps
            // describing the recorded schema even if the model classes are later renamed or
            // changed.
            modelBuilder.Entity("Models.Account", b =>
            {

                // The key is marked as generated on insert, and its 50-character limit becomes the
                // primary key column length.
                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("avatar").HasMaxLength(250);
                b.Property<long>("create");
                b.Property<long>("lastlogin");
                b.Property<string>("qrtoken").HasMaxLength(50);
                b.Property<string>("taskid").HasMaxLength(50);
                // userid and wkey are the only required columns in the whole model, so inserting
                // an account without them fails with a NOT NULL error, while every other string
                // column here accepts null.
                b.Property<string>("userid").IsRequired(true).HasMaxLength(50);
                b.Property<string>("username").HasMaxLength(50);
                b.Property<string>("wkey").IsRequired(true).HasMaxLength(10);
                b.HasKey("id");
                b.ToTable("account");
            });

            // Apply holds nearly the same columns as Topic further down, which adds meeting and
            // source; changing a shared column in one does not change the other.
            modelBuilder.Entity("Models.Apply", b =>
            {

                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("content").HasMaxLength(500);
                b.Property<long>("create");
                b.Property<string>("department").HasMaxLength(50);
                b.Property<int>("duration");
                // A string property without HasMaxLength, such as files, maps to the provider's
                // unbounded text type rather than a length-limited column.
                b.Property<string>("files");
                b.Property<string>("flow").HasMaxLength(50);
                // The three participant columns each allow up to 4000 characters, so a value of
                // 4001 characters is rejected or cut off by the database.
                b.Property<string>("participant").HasMaxLength(4000);
                b.Property<string>("participantnames").HasMaxLength(4000);
                b.Property<string>("participantothers").HasMaxLength(4000);
                b.Property<string>("title").HasMaxLength(250);
                b.Property<string>("uid").HasMaxLength(50);
                b.Property<string>("wkey").HasMaxLength(10);
                b.HasKey("id");
                b.ToTable("apply");
            });

            // FileRecord uses a column named key as its primary key instead of id.
            modelBuilder.Entity("Models.FileRecord", b =>
            {

                b.Property<string>("key").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<long>("delete");
                b.Property<string>("media_id").HasMaxLength(100);
                b.Property<string>("name").HasMaxLength(250);
                b.Property<long>("size");
                b.Property<long>("upload");
                b.HasKey("key");
                b.ToTable("filerecord");
            });

            // Meeting stores state as an int and time as a string of up to 50 characters rather
            // than as a date type.
            modelBuilder.Entity("Models.Meeting", b =>
            {
                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("address").HasMaxLength(150);
                b.Property<long>("create");
                // participant and topiclist have no length limit, unlike the 4000-character
                // participant columns on Apply and Topic.
                b.Property<string>("participant");
                b.Property<int>("state");
                b.Property<string>("time").HasMaxLength(50);
                b.Property<string>("title").HasMaxLength(250);
                b.Property<string>("topiclist");
                b.Property<string>("type").HasMaxLength(10);
                b.Property<string>("wkey").HasMaxLength(10);
                b.HasKey("id");
                b.ToTable("meeting");
            });

            // Setting is keyed by wkey with a 50-character limit, while the other entities carry
            // their own wkey columns limited to 10 characters and not tied to this key.
            modelBuilder.Entity("Models.Setting", b =>
            {
                b.Property<string>("wkey").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("binduserid").HasMaxLength(50);
                // cache is the only DateTime column in the model; every other time-like value is
                // stored as a long.
                b.Property<DateTime>("cache");
                b.Property<long>("create");
                b.Property<string>("ding_agentid").HasMaxLength(30);
                b.Property<string>("ding_appkey").HasMaxLength(30);
                b.Property<string>("ding_corpid").HasMaxLength(30);
                b.Property<string>("ding_secret").HasMaxLength(250);
                b.Property<int>("file_preview");
                b.Property<long>("lastlogin");
                b.Property<string>("manager").HasMaxLength(30);
                b.Property<string>("organ").HasMaxLength(30);
                b.Property<string>("password").HasMaxLength(50);
                b.Property<long>("prevlogin");
                b.Property<string>("webhost").HasMaxLength(50);
                // Because wkey is the key here, at most one Setting row can exist for each wkey
                // value.
                b.HasKey("wkey");
                b.ToTable("setting");
            });

            // Topic extends Apply's column set with meeting, up to 50 characters, and source.
            modelBuilder.Entity("Models.Topic", b =>
            {
                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("content").HasMaxLength(500);
                b.Property<long>("create");
                b.Property<string>("department").HasMaxLength(50);
                b.Property<int>("duration");
                b.Property<string>("files");
                b.Property<string>("meeting").HasMaxLength(50);
                b.Property<string>("participant").HasMaxLength(4000);
                b.Property<string>("participantnames").HasMaxLength(4000);
                b.Property<string>("participantothers").HasMaxLength(4000);
                b.Property<string>("source").HasMaxLength(50);
                b.Property<string>("title").HasMaxLength(250);
                b.Property<string>("uid").HasMaxLength(50);
                b.Property<string>("wkey").HasMaxLength(10);
                b.HasKey("id");
                b.ToTable("topic");
            });

            // The flow entities come from the Wlniao.Flow.Models namespace, so their tables are
            // created and migrated together with the application tables.
            modelBuilder.Entity("Wlniao.Flow.Models.FlowInstance", b =>
            {
                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("activity_id").HasMaxLength(50);
                b.Property<string>("activity_uidlist").HasMaxLength(500);
                b.Property<string>("code").HasMaxLength(30);
                b.Property<long>("create");
                b.Property<string>("create_uid").HasMaxLength(50);
                b.Property<string>("description").HasMaxLength(500);
                b.Property<int>("finish");
                b.Property<int>("level");
                b.Property<string>("module").HasMaxLength(30);
                b.Property<string>("module_id").HasMaxLength(150);
                b.Property<string>("module_url").HasMaxLength(150);
                b.Property<string>("previous_id").HasMaxLength(50);
                b.Property<string>("previous_uidlist").HasMaxLength(500);
                // scheme_content has no length limit, so the full scheme content can be kept on
                // each instance beside the 50-character scheme_id and scheme_title.
                b.Property<string>("scheme_content");
                b.Property<string>("scheme_id").HasMaxLength(50);
                b.Property<string>("scheme_title").HasMaxLength(50);
                b.Property<int>("state");
                b.Property<long>("sync");
                b.Property<string>("title").HasMaxLength(50);
                b.Property<long>("trigger");
                b.Property<string>("wkey").HasMaxLength(10);
                b.Property<string>("workrecord_id").HasMaxLength(50);
                // workrecord_list allows 2000 characters, the longest limited column among the
                // flow tables.
                b.Property<string>("workrecord_list").HasMaxLength(2000);
                b.HasKey("id");
                b.ToTable("flow_instance");
            });

            // FlowScheme's content column is also unbounded, while code, title and type keep their
            // 30, 50 and 10 character limits.
            modelBuilder.Entity("Wlniao.Flow.Models.FlowScheme", b =>
            {
                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<string>("code").HasMaxLength(30);
                b.Property<string>("content");
                b.Property<long>("create");
                b.Property<string>("title").HasMaxLength(50);
                b.Property<string>("type").HasMaxLength(10);
                b.Property<long>("update");
                b.Property<string>("wkey").HasMaxLength(10);
                b.HasKey("id");
                b.ToTable("flow_scheme");
            });

            // A FlowTransition refers to its instance only through instance_id, with no foreign
            // key declared on it.
            modelBuilder.Entity("Wlniao.Flow.Models.FlowTransition", b =>
            {
                b.Property<string>("id").ValueGeneratedOnAdd().HasMaxLength(50);
                b.Property<long>("create");
                b.Property<int>("finish");
                // from_id and to_id are limited to 30 characters, shorter than the 50-character
                // ids used by the other flow tables.
                b.Property<string>("from_id").HasMaxLength(30);
                b.Property<string>("from_name").HasMaxLength(30);
                b.Property<string>("instance_id").HasMaxLength(50);
                b.Property<string>("notice_msgid").HasMaxLength(50);
                b.Property<long>("notice_time");
                b.Property<int>("notice_type");
                b.Property<string>("notice_userid").HasMaxLength(50);
                b.Property<string>("remarks");
                b.Property<int>("state");
                b.Property<string>("to_id").HasMaxLength(30);
                b.Property<string>("to_name").HasMaxLength(30);
                b.Property<string>("userid").HasMaxLength(30);
                b.Property<string>("username").HasMaxLength(30);
                b.Property<string>("wkey").HasMaxLength(10);
                // id is the only key declared here, so several transitions may share the same
                // instance_id, from_id and to_id.
                b.HasKey("id");
                b.ToTable("flow_transition");
            });
#pragma warning restore 612, 618
        }

    }
}
