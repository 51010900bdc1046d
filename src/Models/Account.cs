using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// One row per chat user. userid is required and holds the platform's user ID.
    /// </summary>
    [Table("account")]
    public class Account
    {
        /// <summary>
        /// 主键
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }

        /// <summary>
        /// 微客的唯一标识
        /// </summary>
        [Required]
        [StringLength(10)]
        public string wkey { get; set; }

        /// <summary>
        /// 钉钉的用户ID
        /// </summary>
        [Required]
        [StringLength(50)]
        public string userid { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        [StringLength(50)]
        public string username { get; set; }

        /// <summary>
        /// 用户头像
        /// </summary>
        [StringLength(250)]
        public string avatar { get; set; }

        /// <summary>
        /// 临时任务令牌
        /// </summary>
        [StringLength(50)]
        public string taskid { get; set; }

        /// <summary>
        /// 二维码临时令牌
        /// </summary>
        [StringLength(50)]
        public string qrtoken { get; set; }

        /// <summary>
        /// 创建时间戳
        /// </summary>
        public long create { get; set; }

        /// <summary>
        /// 最后登录时间
        /// </summary>
        public long lastlogin { get; set; }
    }
}
