// Stand-in for the Wlniao.Flow approval engine, which no registry serves: the scheme designer's JSON,
// the flow_scheme / flow_instance / flow_transition rows, and the engine that moves an instance along.
// A scheme is a start node, approval nodes (type "node", a comma list of approvers in "users") and an
// end node, joined by lines. Each approver of a node acts in turn; the last one moves the instance on.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Wlniao.Dingtalk;
using Wlniao.Flow.Models;

namespace Wlniao.Flow
{
    public class FlowNode
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>start, node or end.</summary>
        public string type { get; set; }
        /// <summary>The approvers of a node, a comma list.</summary>
        public string users { get; set; }
    }

    public class FlowLine
    {
        public string from { get; set; }
        public string to { get; set; }
    }

    /// <summary>The designer's JSON of a scheme.</summary>
    public class FlowScheme
    {
        public string id { get; set; }
        public string code { get; set; }
        public string title { get; set; }
        public List<FlowNode> nodes { get; set; }
        public List<FlowLine> lines { get; set; }

        public static FlowScheme Parse(string json) => JsonConvert.DeserializeObject<FlowScheme>(json ?? "") ?? new FlowScheme();

        public FlowNode Node(string id) => nodes?.FirstOrDefault(a => a.id == id);

        /// <summary>The node the first line out of node leads to.</summary>
        public FlowNode Next(FlowNode node) => node == null ? null : Node(lines?.FirstOrDefault(a => a.from == node.id)?.to);

        /// <summary>Success, or the reason the scheme cannot run.</summary>
        public ApiResult<string> Check()
        {
            var message = "";
            if (nodes.Count(a => a.type == "start") != 1)
            {
                message = "流程必须有且只有一个开始节点";
            }
            else if (!nodes.Any(a => a.type == "end"))
            {
                message = "流程缺少结束节点";
            }
            else if (nodes.Any(a => string.IsNullOrEmpty(a.id)) || nodes.Select(a => a.id).Distinct().Count() != nodes.Count)
            {
                message = "节点编号为空或重复";
            }
            else if (lines.FirstOrDefault(a => Node(a.from) == null || Node(a.to) == null) is FlowLine bad)
            {
                message = "连线 " + bad.from + " → " + bad.to + " 指向不存在的节点";
            }
            else if (nodes.FirstOrDefault(a => a.type == "node" && a.users.SplitBy().Length == 0) is FlowNode lonely)
            {
                message = "审批节点「" + lonely.name + "」未设置审批人";
            }
            else if (nodes.FirstOrDefault(a => a.type != "end" && Next(a) == null) is FlowNode dead)
            {
                message = "节点「" + dead.name + "」没有后续连线";
            }
            return new ApiResult<string> { success = message == "", message = message };
        }
    }

    /// <summary>Where an instance stands in its scheme, as of when this was made.</summary>
    public class FlowRuntime
    {
        public FlowRuntime(FlowInstance instance)
        {
            scheme = FlowScheme.Parse(instance.scheme_content);
            currentNodeId = instance.activity_id;
            currentNode = scheme.Node(currentNodeId);
            nextNode = scheme.Next(currentNode);
        }
        public FlowScheme scheme { get; }
        public string currentNodeId { get; }
        public FlowNode currentNode { get; }
        public FlowNode nextNode { get; }
    }
}

namespace Wlniao.Flow.Models
{
    [Table("flow_scheme")]
    public class FlowScheme
    {
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        [StringLength(10)]
        public string wkey { get; set; }
        [StringLength(30)]
        public string code { get; set; }
        [StringLength(10)]
        public string type { get; set; }
        [StringLength(50)]
        public string title { get; set; }
        /// <summary>The designer's JSON.</summary>
        public string content { get; set; }
        public long create { get; set; }
        public long update { get; set; }
    }

    [Table("flow_transition")]
    public class FlowTransition
    {
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        [StringLength(10)]
        public string wkey { get; set; }
        [StringLength(50)]
        public string instance_id { get; set; }
        [StringLength(30)]
        public string from_id { get; set; }
        [StringLength(30)]
        public string from_name { get; set; }
        [StringLength(30)]
        public string to_id { get; set; }
        [StringLength(30)]
        public string to_name { get; set; }
        /// <summary>-1 created, 0 passed, 1 rejected and ended, 2 rejected back for review, 3 cancelled.</summary>
        public int state { get; set; }
        /// <summary>Above 0 on the transition that ends the flow; 2 when it approved it.</summary>
        public int finish { get; set; }
        public long create { get; set; }
        [StringLength(30)]
        public string userid { get; set; }
        [StringLength(30)]
        public string username { get; set; }
        public string remarks { get; set; }
        public int notice_type { get; set; }
        /// <summary>0 until the notice to notice_userid is sent.</summary>
        public long notice_time { get; set; }
        [StringLength(50)]
        public string notice_userid { get; set; }
        [StringLength(50)]
        public string notice_msgid { get; set; }
    }

    [Table("flow_instance")]
    public class FlowInstance
    {
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        [StringLength(10)]
        public string wkey { get; set; }
        [StringLength(30)]
        public string module { get; set; }
        [StringLength(150)]
        public string module_id { get; set; }
        [StringLength(150)]
        public string module_url { get; set; }
        [StringLength(50)]
        public string scheme_id { get; set; }
        [StringLength(50)]
        public string scheme_title { get; set; }
        public string scheme_content { get; set; }
        [StringLength(30)]
        public string code { get; set; }
        [StringLength(50)]
        public string title { get; set; }
        [StringLength(500)]
        public string description { get; set; }
        [StringLength(50)]
        public string create_uid { get; set; }
        /// <summary>The current node.</summary>
        [StringLength(50)]
        public string activity_id { get; set; }
        /// <summary>The current node's pending approvers; only the first may act.</summary>
        [StringLength(500)]
        public string activity_uidlist { get; set; }
        /// <summary>0 running, 1 cancelled, 2 rejected and ended.</summary>
        public int state { get; set; }
        public int level { get; set; }
        /// <summary>2 when approved to the end.</summary>
        public int finish { get; set; }
        public long create { get; set; }
        /// <summary>The time of the last step.</summary>
        public long trigger { get; set; }
        [StringLength(50)]
        public string previous_id { get; set; }
        /// <summary>Each user who acted, as ",a,b,".</summary>
        [StringLength(500)]
        public string previous_uidlist { get; set; }
        public long sync { get; set; }
        [StringLength(50)]
        public string workrecord_id { get; set; }
        /// <summary>The open to-do records, as "userid:recordid" pairs.</summary>
        [StringLength(2000)]
        public string workrecord_list { get; set; }

        public delegate void Notice(string id);

        /// <summary>The transitions the last step made, for the caller to save.</summary>
        [NotMapped]
        public List<FlowTransition> AddTransitionRows { get; set; } = new List<FlowTransition>();

        /// <summary>Where the instance stood before the last step.</summary>
        [NotMapped]
        public FlowRuntime wfruntime { get; set; }

        /// <summary>A running instance of the scheme, at the node after its start.</summary>
        public static FlowInstance CreateInstance(FlowScheme scheme, string uid)
        {
            var design = Wlniao.Flow.FlowScheme.Parse(scheme.content);
            var start = design.nodes.First(a => a.type == "start");
            var instance = new FlowInstance
            {
                id = Guid.NewGuid().ToString(),
                wkey = scheme.wkey,
                scheme_id = scheme.id,
                scheme_title = scheme.title,
                scheme_content = scheme.content,
                code = scheme.code,
                title = scheme.title,
                create_uid = uid,
                create = DateTools.GetUnix(),
                previous_id = start.id,
                previous_uidlist = ""
            };
            instance.MoveTo(design.Next(start));
            instance.AddTransitionRows.Add(instance.Transition(uid, "", "", start, design.Next(start), -1, 0));
            return instance;
        }

        public string GetStatus() => state == 1 ? "已撤销" : state == 2 ? "已驳回" : finish == 2 ? "已通过" : "审批中";

        public string GetColor() => state == 1 ? "#999999" : state == 2 ? "#f56c6c" : finish == 2 ? "#67c23a" : "#e6a23c";

        /// <summary>The current approver passes the node; empty on success, else the reason.</summary>
        public string NodeVerify(string uid, string remarks, string username, Notice notice)
        {
            var refuse = Refuse(uid);
            if (refuse != "")
            {
                return refuse;
            }
            wfruntime = new FlowRuntime(this);
            var current = wfruntime.currentNode;
            var rest = activity_uidlist.SplitBy().Skip(1).ToArray();
            var to = current;
            Acted(uid);
            if (rest.Length > 0)
            {
                activity_uidlist = string.Join(",", rest);
            }
            else
            {
                to = wfruntime.nextNode;
                MoveTo(to);
            }
            var trans = Transition(uid, username, remarks, current, to, 0, finish);
            AddTransitionRows = new List<FlowTransition> { trans };
            notice?.Invoke(trans.id);
            return "";
        }

        /// <summary>The current approver sends the instance back to reject_node, or ends it when
        /// that names no node; empty on success, else the reason.</summary>
        public string NodeReject(string uid, string remarks, string reject_node, string username)
        {
            var refuse = Refuse(uid);
            if (refuse != "" && !(string.IsNullOrEmpty(activity_uidlist) && state == 0 && finish < 2 && uid == create_uid))
            {
                return refuse;
            }
            wfruntime = new FlowRuntime(this);
            var current = wfruntime.currentNode;
            var back = wfruntime.scheme.nodes.FirstOrDefault(a => a.id == reject_node && a.type != "end");
            Acted(uid);
            if (back == null)
            {
                state = 2;
                finish = 1;
                activity_uidlist = "";
                AddTransitionRows = new List<FlowTransition> { Transition(uid, username, remarks, current, null, 1, 1) };
            }
            else
            {
                MoveTo(back);
                AddTransitionRows = new List<FlowTransition> { Transition(uid, username, remarks, current, back, 2, 0) };
            }
            return "";
        }

        /// <summary>The creator withdraws the running instance; empty on success, else the reason.</summary>
        public string NodeCancel(string uid)
        {
            if (state > 0 || finish > 0)
            {
                return "此流程已结束，无法撤销";
            }
            if (uid != create_uid)
            {
                return "只有发起人可以撤销此流程";
            }
            state = 1;
            trigger = DateTools.GetUnix();
            return "";
        }

        /// <summary>Keeps one open to-do record for the current approver and completes the others.</summary>
        public void SyncWorkrecord(ClientWorker worker, string webhost)
        {
            var open = workrecord_list.SplitBy().Select(a => a.Split(':')).ToDictionary(a => a[0], a => a[1]);
            var current = state == 0 && finish < 2 ? activity_uidlist.SplitBy().Take(1).ToArray() : new string[0];
            foreach (var record in open.Where(a => !current.Contains(a.Key)).ToList())
            {
                if (worker.WorkrecordUpdate(record.Key, record.Value).success)
                {
                    open.Remove(record.Key);
                }
            }
            foreach (var uid in current.Where(a => !open.ContainsKey(a)))
            {
                var result = worker.WorkrecordAdd(uid, title, "http://" + webhost + "/mobile/flow/" + id, description);
                if (result.success)
                {
                    open[uid] = workrecord_id = result.data;
                }
            }
            workrecord_list = string.Join(",", open.Select(a => a.Key + ":" + a.Value));
        }

        string Refuse(string uid)
        {
            if (state > 0 || finish > 0)
            {
                return "此流程已结束，无法操作";
            }
            return activity_uidlist.SplitBy().FirstOrDefault() == uid ? "" : "您不是当前节点的审批人";
        }

        void Acted(string uid)
        {
            previous_id = activity_id;
            previous_uidlist = (string.IsNullOrEmpty(previous_uidlist) ? "," : previous_uidlist) + uid + ",";
        }

        /// <summary>Makes node current: its approvers (the creator at the start), none at the end, where
        /// the instance is approved.</summary>
        void MoveTo(FlowNode node)
        {
            activity_id = node.id;
            activity_uidlist = node.type == "start" ? create_uid : node.type == "end" ? "" : string.Join(",", node.users.SplitBy());
            finish = node.type == "end" ? 2 : 0;
            trigger = DateTools.GetUnix();
        }

        /// <summary>A step from one node to another, to be told to the next approver, or to the creator
        /// when the flow ends.</summary>
        FlowTransition Transition(string uid, string username, string remarks, FlowNode from, FlowNode to, int state, int finish) => new FlowTransition
        {
            id = Guid.NewGuid().ToString(),
            wkey = wkey,
            instance_id = id,
            from_id = from?.id,
            from_name = from?.name,
            to_id = to?.id ?? "",
            to_name = to?.name ?? "",
            state = state,
            finish = finish,
            create = DateTools.GetUnix(),
            userid = uid,
            username = username,
            remarks = remarks,
            notice_userid = finish > 0 ? create_uid : activity_uidlist.SplitBy().FirstOrDefault()
        };
    }
}
