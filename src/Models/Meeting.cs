using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// A meeting. time is stored as free text of at most 50 characters. topiclist and participant
    /// have no declared length limit.
    /// </summary>
    [Table("meeting")]
    public class Meeting
    {
        /// <summary>
        /// 会议的唯一标识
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
        /// 会议类型
        /// </summary>
        [StringLength(10)]
        public string type { get; set; }
        
        /// <summary>
        /// 会议标题
        /// </summary>
        [StringLength(250)]
        public string title { get; set; }

        /// <summary>
        /// 会议时间
        /// </summary>
        [StringLength(50)]
        public string time { get; set; }

        /// <summary>
        /// 会议地点
        /// </summary>
        [StringLength(150)]
        public string address { get; set; }

        /// <summary>
        /// 议题列表
        /// </summary>
        public string topiclist { get; set; }

        /// <summary>
        /// 会议人员
        /// </summary>
        public string participant { get; set; }

        /// <summary>
        /// 当前状态
        /// </summary>
        public int state { get; set; }

        /// <summary>
        /// 创建时间戳
        /// </summary>
        public long create { get; set; }
    }
}
