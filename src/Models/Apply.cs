/*
 * Holds one topic application as a row of the apply table and links it to the approval flow engine
 * and to the topic list. CreateFlow builds an unsaved FlowInstance whose module, module_id and
 * wkey point back at this row, so that the background loop in Program can find the application
 * again. Once that loop sees the instance finished and not yet synced, it calls SyncCreate to copy
 * the application into a new Topic row whose source is the flow id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Wlniao.Flow;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.Dingtalk;
using Wlniao.Flow.Models;
using Microsoft.EntityFrameworkCore;
using app.Business;

namespace Models
{
    [Table("apply")]
    public class Apply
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
        /// Department text. CreateFlow appends it to the approval description, and SyncCreate
        /// copies it to the Topic.
        /// </summary>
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
        /// 审批流程编号
        /// </summary>
        [StringLength(50)]
        public string flow { get; set; }

        /// <summary>
        /// 创建时间戳
        /// </summary>
        public long create { get; set; }

        /// <summary>
        /// 更新关联的审批流程
        /// </summary>
        /// <param name="scheme">流程模板</param>
        /// <returns></returns>
        public FlowInstance CreateFlow(Wlniao.Flow.Models.FlowScheme scheme)
        {
            var username = User.GetName(this.wkey, this.uid);
            // The instance is only built here and is not added to any context, so the caller must
            // save it.
            var instance = FlowInstance.CreateInstance(scheme, this.uid);
            instance.wkey = this.wkey;
            instance.module = "apply";
            // module and module_id are the pair that the sync loop matches, together with wkey, to
            // load this row again.
            instance.module_id = id;
            instance.module_url = "/mobile/apply?id=" + id;
            // An empty name falls back to the bare scheme title. Otherwise a user name A and a
            // scheme title B give "A发起的B".
            instance.title = string.IsNullOrEmpty(username) ? scheme.title : (username + "发起的" + scheme.title);
            instance.description = "议题名称：" + title;
            // Content and participant names are exclusive: participant names appear only when
            // content is empty. Each added part starts a new line, and the notice push later
            // splits on "\n" to give one markdown line per part.
            if (string.IsNullOrEmpty(content)) {
                if (!string.IsNullOrEmpty(participantnames))
                {
                    instance.description = instance.description + "\n参会成员：" + participantnames;
                }
            } else {
                instance.description = instance.description + "\n议题内容：" + content;
            }
            if (!string.IsNullOrEmpty(department))
            {
                instance.description = instance.description + "\n申报部门：" + department;
            }
            return instance;
        }

        /// <summary>
        /// Each call makes a new Guid id, so two calls make two separate topics. meeting starts
        /// empty, create is stamped at call time, and participantothers is not carried over.
        /// </summary>
        public Topic SyncCreate(string flowId)
        {
            return new Topic()
            {
                id = System.Guid.NewGuid().ToString(),
                meeting = "",
                wkey = this.wkey,
                title = this.title,
                content = this.content,
                files = this.files,
                department = this.department,
                participant = this.participant,
                participantnames = this.participantnames,
                duration = this.duration,
                uid = this.uid,
                source = flowId,
                create = Wlniao.DateTools.GetUnix()
            };
        }
    }
}
