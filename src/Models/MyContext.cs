/*
 * An Entity Framework Core context over MariaDB. It exposes the app's own tables next to the flow
 * engine's scheme, instance and transition tables, so a single context and SaveChanges can cover
 * both.
 */
using Microsoft.EntityFrameworkCore;
using Wlniao;
using Wlniao.Flow.Models;

namespace Models
{
    public class MyContext : DbContext
    {
        /// <summary>
        /// Static, so it is shared by every context in the process. The first OnConfiguring that
        /// finds it empty fills it from DbConnectInfo, and every later context reuses that string.
        /// </summary>
        protected static string connstr = null;
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (string.IsNullOrEmpty(connstr))
            {
                connstr = DbConnectInfo.WLN_CONNSTR_MYSQL;
            }
            // The server version is fixed at MariaDB 10.5 instead of being detected from the live
            // server.
            optionsBuilder.UseMySql(connstr, new MariaDbServerVersion(new System.Version(10, 5)));
        }
        /// <summary>
        /// 议题声明
        /// </summary>
        public DbSet<Apply> Apply { set; get; }
        /// <summary>
        /// 议题列表
        /// </summary>
        public DbSet<Topic> Topic { set; get; }
        /// <summary>
        /// 会议列表
        /// </summary>
        public DbSet<Meeting> Meeting { set; get; }

        /// <summary>
        /// 系统设置
        /// </summary>
        public DbSet<Setting> Setting { set; get; }
        /// <summary>
        /// 账号列表
        /// </summary>
        public DbSet<Account> Account { set; get; }
        /// <summary>
        /// 微信媒体文件
        /// </summary>
        public DbSet<FileRecord> FileRecord { get; set; }
        /// <summary>
        /// 审批流程
        /// </summary>
        public DbSet<FlowScheme> FlowScheme { set; get; }

        /// <summary>
        /// 审批实例
        /// </summary>
        public DbSet<FlowInstance> FlowInstance { set; get; }

        /// <summary>
        /// 审批历史
        /// </summary>
        public DbSet<FlowTransition> FlowTransition { set; get; }
    }
}
