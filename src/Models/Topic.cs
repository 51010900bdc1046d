using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// A meeting topic. source holds the id of the approval instance it came from. meeting is empty
    /// until a meeting is assigned.
    /// </summary>
    [Table("topic")]
    public class Topic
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
        [StringLength(10)]
        public string wkey { get; set; }

        /// <summary>
        /// 议题名称
        /// </summary>
        [StringLength(250)]
        public string title { get; set; }

        /// <summary>
        /// 议题说明
        /// </summary>
        [StringLength(500)]
        public string content { get; set; }

        /// <summary>
        /// 附件文件
        /// </summary>
        public string files { get; set; }

        /// <summary>
        /// 会议编号
        /// </summary>
        [StringLength(50)]
        public string meeting { get; set; }

        [StringLength(50)]
        public string department { get; set; }

        /// <summary>
        /// 参会人员
        /// </summary>
        [StringLength(4000)]
        public string participant { get; set; }

        /// <summary>
        /// 参会人员姓名
        /// </summary>
        [StringLength(4000)]
        public string participantnames { get; set; }

        /// <summary>
        /// 参会人员账号
        /// </summary>
        [StringLength(4000)]
        public string participantothers { get; set; }

        /// <summary>
        /// 议题持续时间，单位为分钟
        /// </summary>
        public int duration { get; set; }

        /// <summary>
        /// 用户编号
        /// </summary>
        [StringLength(50)]
        public string uid { get; set; }

        /// <summary>
        /// 议题来源编号
        /// </summary>
        [StringLength(50)]
        public string source { get; set; }

        /// <summary>
        /// 创建时间戳
        /// </summary>
        public long create { get; set; }
    }
}
