using Wlniao.Text;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// Settings for one tenant, keyed by wkey. The background loop reads webhost and the ding_*
    /// fields to build links and send notices.
    /// </summary>
    [Table("setting")]
    public class Setting
    {
        /// <summary>
        /// 微客的唯一标识
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public string wkey { get; set; }

        /// <summary>
        /// 所属组织
        /// </summary>
        [StringLength(30)]
        public string organ { get; set; }

        /// <summary>
        /// 所属网站
        /// </summary>
        [StringLength(50)]
        public string webhost { get; set; }

        /// <summary>
        /// 管理员手机号，管理员需要有登录该系统的权力
        /// </summary>
        [StringLength(30)]
        public string manager { get; set; }

        /// <summary>
        /// 管理员密码
        /// </summary>
        [StringLength(50)]
        public string password { get; set; }

        /// <summary>
        /// 绑定的管理员账号
        /// </summary>
        [StringLength(50)]
        public string binduserid { get; set; }
        
        /// <summary>
        /// 通讯录企业应用的CorpID
        /// </summary>
        [StringLength(30)]
        public string ding_corpid { get; set; }

        /// <summary>
        /// 所绑定企业应用的应用编号
        /// </summary>
        [StringLength(30)]
        public string ding_agentid { get; set; }

        /// <summary>
        /// 所绑定企业应用的AppKey
        /// </summary>
        [StringLength(30)]
        public string ding_appkey { get; set; }

        /// <summary>
        /// 所绑定企业应用对应的钉钉AppSecret
        /// </summary>
        [StringLength(250)]
        public string ding_secret { get; set; }

        /// <summary>
        /// 文件预览状态
        /// </summary>
        public int file_preview { get; set; }

        /// <summary>
        /// 创建时间戳
        /// </summary>
        public long create { get; set; }

        /// <summary>
        /// 上次登录时间
        /// </summary>
        public long prevlogin { get; set; }

        /// <summary>
        /// 最后登录时间
        /// </summary>
        public long lastlogin { get; set; }

        /// <summary>
        /// 缓存数据
        /// </summary>
        public System.DateTime cache { get; set; }
    }
}
