using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// A stored file record. key is the unique file id. A nonzero delete value holds the deletion
    /// timestamp.
    /// </summary>
    [Table("filerecord")]
    public class FileRecord
    {
        /// <summary>
        /// 文件的唯一标识
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public string key { get; set; }

        /// <summary>
        /// 文件的名称
        /// </summary>
        [StringLength(250)]
        public string name { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public long size { get; set; }

        /// <summary>
        /// 微信媒体ID的缓存
        /// </summary>
        [StringLength(100)]
        public string media_id { get; set; }
        
        /// <summary>
        /// 上传时间
        /// </summary>
        public long upload { get; set; }

        /// <summary>
        /// 删除时间
        /// </summary>
        public long delete { get; set; }
    }
}
