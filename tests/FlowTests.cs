/*
 * Tests the flow module end to end. Design builds designer JSON for a straight chain of approval
 * nodes, Started saves it through /flow_design and stores an Apply with the FlowInstance and
 * transition rows that CreateFlow returns, and Reload and Transitions read the database back. The
 * tests cover the scheme list and designer endpoints, Check on parsed schemes, the fields
 * CreateFlow fills in, and approval, rejection and cancel from mobile browsers, including
 * counter-signing when a node lists several users. Transitions are sorted by state and then by
 * notice user so that whole sequences can be compared.
 */
using Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Wlniao.Flow.Models;
using Xunit;

/// <summary>Scheme design and list, Apply.CreateFlow, and approval on mobile.</summary>
public class FlowTests
{
    /// <summary>A linear scheme's designer JSON: start, one approval node per approver list, end.</summary>
    static string Design(string code, string title, params string[] approvers)
    {
        var nodes = new List<object> { new { id = "start", name = "开始", type = "start" } };
        // Each approver string becomes the users field of node n1, n2 and so on; a comma-separated
        // string such as u2,u3 makes that node counter-signed.
        nodes.AddRange(approvers.Select((users, i) => new { id = "n" + (i + 1), name = "审批" + (i + 1), type = "node", users }));
        nodes.Add(new { id = "end", name = "结束", type = "end" });
        // ids is start, n1 to nk, end, and lines joins each id to the next: for two approvers that
        // gives start to n1, n1 to n2, and n2 to end.
        var ids = new[] { "start" }.Concat(approvers.Select((a, i) => "n" + (i + 1))).Append("end").ToArray();
        return JsonConvert.SerializeObject(new { code, title, nodes, lines = ids.Skip(1).Select((to, i) => new { from = ids[i], to }) });
    }

    /// <summary>An application by u1 with its instance from a scheme saved in the designer, as the caller saves them.</summary>
    static FlowInstance Started(params string[] approvers)
    {
        // save returns the scheme id in data; the scheme is then read from the database so that
        // CreateFlow sees it in its stored form.
        var id = (string)Browser.Admin().Json("/flow_design", "save", Design(App.Unique(), "议题申报", approvers))["data"];
        using var db = new MyContext();
        var apply = new Apply { id = Guid.NewGuid().ToString(), wkey = App.Wkey, uid = "u1", title = "预算", content = "年度预算", department = "办公室", create = Wlniao.DateTools.GetUnix() };
        // CreateFlow returns the instance and leaves the first transitions in AddTransitionRows;
        // all of them are stored with the apply in one SaveChanges.
        var instance = apply.CreateFlow(db.FlowScheme.Single(a => a.id == id));
        db.Add(apply);
        db.Add(instance);
        db.AddRange(instance.AddTransitionRows);
        db.SaveChanges();
        return instance;
    }

    static FlowInstance Reload(string id)
    {
        using var db = new MyContext();
        return db.FlowInstance.Single(a => a.id == id);
    }

    static List<FlowTransition> Transitions(string id)
    {
        using var db = new MyContext();
        // Sorting by state, then by user, gives a fixed order for sequence assertions.
        return db.FlowTransition.Where(a => a.instance_id == id).OrderBy(a => a.state).ThenBy(a => a.notice_userid).ToList();
    }

    [Fact]
    public void SchemeListSearchesPagesAndDeletes()
    {
        var admin = Browser.Admin();
        var key = App.Unique();
        var older = (string)admin.Json("/flow_design", "save", Design(key + "a", "较早" + key, "u2"))["data"];
        // Waiting over a second makes the two save times differ, and the list is expected newest
        // first.
        Thread.Sleep(1100);
        admin.Json("/flow_design", "save", Design(key + "b", "较新" + key, "u2"));
        Assert.Contains("审批流程", admin.Text("/flow_scheme"));
        var all = admin.Call("/flow_scheme", "pager", query: "&key=" + key);
        // Without paging parameters the list reports page 1 with size 20.
        Assert.Equal((2, 1, 20), ((int)all["total"], (int)all["page"], (int)all["size"]));
        Assert.Equal(new[] { "较新" + key, "较早" + key }, all["rows"].Select(r => (string)r["title"]));
        // Page 2 with size 1 holds the older scheme, matching the newest-first order.
        Assert.Equal(older, (string)admin.Call("/flow_scheme", "pager", query: "&key=" + key + "&page=2&size=1")["rows"].Single()["id"]);
        Assert.Equal("要删除的流程无效，请重新选择", (string)admin.Call("/flow_scheme", "del", new { id = "none" })["message"]);
        Assert.True((bool)admin.Call("/flow_scheme", "del", new { id = older })["success"]);
        Assert.Equal(1, (int)admin.Call("/flow_scheme", "pager", query: "&key=" + key)["total"]);
    }

    [Fact]
    public void DesignSavesAndLoadsSchemes()
    {
        var admin = Browser.Admin();
        var code = App.Unique();
        Assert.Contains("流程设计", admin.Text("/flow_design"));
        // An empty body, JSON without a scheme, an empty title and a missing end node each give
        // their own message.
        Assert.Equal("流程图获取失败，请尝试重新提交", (string)admin.Json("/flow_design", "save", "")["message"]);
        Assert.Equal("流程图数据格式无效", (string)admin.Json("/flow_design", "save", "{}")["message"]);
        Assert.Equal("未设置流程名称,请先设置", (string)admin.Json("/flow_design", "save", Design(code, "", "u2"))["message"]);
        // Replace changes every quoted end, so both the end node and the line into it become node.
        Assert.Equal("流程缺少结束节点", (string)admin.Json("/flow_design", "save", Design(code, "坏", "u2").Replace("\"end\"", "\"node\""))["message"]);
        var id = (string)admin.Json("/flow_design", "save", Design(code, "第一版", "u2"))["data"];
        // Saving again with the same code updates the same scheme instead of adding one; an id in
        // the JSON also targets that scheme, and an unknown id is refused.
        Assert.Equal(id, (string)admin.Json("/flow_design", "save", Design(code, "第二版", "u3"))["data"]);
        var byId = JObject.Parse(Design(code, "第三版", "u4"));
        byId["id"] = id;
        Assert.Equal(id, (string)admin.Json("/flow_design", "save", byId.ToString())["data"]);
        byId["id"] = "none";
        Assert.Equal("您正在编辑的流程设计无效", (string)admin.Json("/flow_design", "save", byId.ToString())["message"]);
        Assert.Equal("第三版", (string)admin.Call("/flow_design", "get", query: "&id=" + id)["title"]);
        Assert.Equal(id, (string)admin.Call("/flow_design", "get", query: "&code=" + code)["id"]);
        // When both are given, code decides which scheme is returned and the id is ignored.
        Assert.Equal(id, (string)admin.Call("/flow_design", "get", query: "&code=" + code + "&id=other")["id"]);
        Assert.Equal("请指定id或code", (string)admin.Call("/flow_design", "get")["message"]);
        Assert.Equal("流程图无效，请重新加载", (string)admin.Call("/flow_design", "get", query: "&code=none")["message"]);
    }

    [Theory]
    [InlineData("start", "middle", "流程必须有且只有一个开始节点")]
    [InlineData("\"to\":\"end\"", "\"to\":\"gone\"", "指向不存在的节点")]
    [InlineData("\"users\":\"u2\"", "\"users\":\"\"", "未设置审批人")]
    public void CheckRefusesASchemeThatCannotRun(string from, string to, string message)
    {
        // Parse and Check run directly on the design: renaming start leaves no start node,
        // redirecting the last line points at a missing node, and blanking users leaves a node
        // with no approver.
        var scheme = Wlniao.Flow.FlowScheme.Parse(Design("c", "t", "u2").Replace(from, to));
        Assert.Contains(message, scheme.Check().message);
    }

    [Fact]
    public void CreateFlowLinksTheInstanceToItsApplication()
    {
        var instance = Reload(Started("u2").id);
        // module_url carries module_id, the apply's id, and the title joins the applicant's
        // display name to the scheme title.
        Assert.Equal(("apply", "/mobile/apply?id=" + instance.module_id, "张一发起的议题申报"), (instance.module, instance.module_url, instance.title));
        // The description joins the apply's title, content and department with newlines.
        Assert.Equal("议题名称：预算\n议题内容：年度预算\n申报部门：办公室", instance.description);
        Assert.Equal(("n1", "u2", 0), (instance.activity_id, instance.activity_uidlist, instance.finish));
        var created = Transitions(instance.id).Single();
        // CreateFlow makes one transition, with state -1, addressed to the first approver.
        Assert.Equal((-1, "u2", App.Wkey), (created.state, created.notice_userid, created.wkey));
    }

    [Fact]
    public void ApproversPassACountersignNodeThenTheLastNodeToTheEnd()
    {
        // The first node needs both u2 and u3; the second node needs u4.
        var id = Started("u2,u3", "u4").id;
        Browser u1 = Browser.Mobile("u1"), u2 = Browser.Mobile("u2"), u3 = Browser.Mobile("u3"), u4 = Browser.Mobile("u4");
        Assert.Contains(id, u2.Call("/mobile/flows", "pager", new { tab = 0 })["rows"].Select(r => (string)r["id"]));
        Assert.Equal("等待我处理", (string)u2.Call("/mobile/flow/" + id, "body", new { id })["status_desc"]);
        var waiting = u3.Call("/mobile/flow/" + id, "body", new { id });
        // u3 is in the first node but sees it waiting on u2 and may not verify yet, so
        // counter-signers act in the listed order.
        Assert.Equal(("等待钱二处理", false), ((string)waiting["status_desc"], (bool)waiting["allowVerify"]));
        // u4, not yet reached, may not even view the flow.
        Assert.Equal("您无权查看当前记录", (string)u4.Call("/mobile/flow/" + id, "body", new { id })["message"]);
        Assert.Equal("您不是当前节点的审批人", (string)u3.Call("/mobile/flow/" + id, "verify", new { id })["message"]);
        // u2's approval keeps n1 open for u3, u3's moves the flow to node 2, and u4's finishes it.
        Assert.Equal("审核成功，等待会签继续进行", (string)u2.Call("/mobile/flow/" + id, "verify", new { id, remarks = "同意" })["message"]);
        Assert.Equal("审核成功，流程已转入 审批2", (string)u3.Call("/mobile/flow/" + id, "verify", new { id })["message"]);
        Assert.Equal("审核成功，流程已处理完成", (string)u4.Call("/mobile/flow/" + id, "verify", new { id })["message"]);
        // finish 2 marks a completed flow, and workrecord_list is left empty.
        Assert.Equal((2, ""), (Reload(id).finish, Reload(id).workrecord_list));
        var todos = App.Sent("workrecord-add", "/mobile/flow/" + id);
        Assert.Equal(new[] { "u3", "u4" }, todos.Select(r => (string)r["record"]["userid"]).OrderBy(u => u));
        // Each to-do the platform received for u3 and u4 is closed by one workrecord-done that
        // carries the to-do's id.
        Assert.All(todos, r => Assert.Single(App.Sent("workrecord-done", (string)r["id"])));
        // Expected rows: the initial -1 notice to u2, the finish 2 notice to the creator, and
        // to-do notices for u3 and u4.
        Assert.Equal(new[] { (-1, 0, "u2"), (0, 2, "u1"), (0, 0, "u3"), (0, 0, "u4") }, Transitions(id).Select(t => (t.state, t.finish, t.notice_userid)));
        Assert.Contains(id, u2.Call("/mobile/flows", "pager", new { tab = 1 })["rows"].Select(r => (string)r["id"]));
        // tab 0 is waiting for me, tab 1 handled by me and tab 2 started by me.
        Assert.Contains(id, u1.Call("/mobile/flows", "pager", new { tab = 2 })["rows"].Select(r => (string)r["id"]));
        Assert.DoesNotContain(id, u4.Call("/mobile/flows", "pager", new { tab = 0 })["rows"].Select(r => (string)r["id"]));
        var history = u1.Call("/mobile/flow/" + id, "history", new { id });
        Assert.Equal("发起申请", (string)history.First()["title"]);
        Assert.Contains("审批通过", history.Select(h => (string)h["title"]));
        Assert.Equal("已通过", (string)u1.Call("/mobile/flow/" + id, "body", new { id })["status"]);
    }

    [Fact]
    public void RejectSendsBackToANodeOrEndsTheFlow()
    {
        var id = Started("u2", "u3").id;
        Browser u2 = Browser.Mobile("u2"), u3 = Browser.Mobile("u3");
        u2.Call("/mobile/flow/" + id, "verify", new { id });
        // A reject that names a node sends the flow back to n1, waiting on u2 again.
        Assert.True((bool)u3.Call("/mobile/flow/" + id, "reject", new { id, remarks = "重审", reject_node = "n1" })["success"]);
        Assert.Equal(("n1", "u2", 0), (Reload(id).activity_id, Reload(id).activity_uidlist, Reload(id).state));
        Assert.Equal("您不是当前节点的审批人", (string)u3.Call("/mobile/flow/" + id, "reject", new { id })["message"]);
        // A reject without a node ends the flow.
        Assert.True((bool)u2.Call("/mobile/flow/" + id, "reject", new { id, remarks = "不同意" })["success"]);
        // Rows with positive state are the ended notice to the creator and the sent-back notice to
        // u2.
        Assert.Equal(new[] { (1, 1, "u1"), (2, 0, "u2") }, Transitions(id).Where(t => t.state > 0).Select(t => (t.state, t.finish, t.notice_userid)));
        Assert.Equal("此流程已结束，无法操作", (string)u2.Call("/mobile/flow/" + id, "verify", new { id })["message"]);
        Assert.Equal("已驳回", (string)u2.Call("/mobile/flow/" + id, "body", new { id })["status"]);
    }

    [Fact]
    public void OnlyTheFlowsUsersSeeItsHistoryAndWhoIsNext()
    {
        var id = Started("big10").id;
        Assert.Equal("发起申请", (string)Browser.Mobile("big10").Call("/mobile/flow/" + id, "history", new { id }).First()["title"]);
        // big1 is a prefix of big10, so the empty history shows membership is matched on whole
        // user ids, not substrings.
        Assert.Empty(Browser.Mobile("big1").Call("/mobile/flow/" + id, "history", new { id }));
        // With no current approvers and the comma-wrapped previous list, the status is expected to
        // name the creator as the one to act.
        var unassigned = App.Add(new FlowInstance { id = Guid.NewGuid().ToString(), wkey = App.Wkey, title = "待指定", create_uid = "u1", previous_uidlist = ",u2,", activity_uidlist = "" });
        Assert.Equal("等待张一处理", (string)Browser.Mobile("u2").Call("/mobile/flow/" + unassigned.id, "body", new { unassigned.id })["status_desc"]);
    }

    [Fact]
    public void OnlyTheCreatorCancels()
    {
        var id = Started("u2").id;
        Assert.Equal("只有发起人可以撤销此流程", (string)Browser.Mobile("u2").Call("/mobile/flow/" + id, "cancel", new { id })["message"]);
        var u1 = Browser.Mobile("u1");
        Assert.True((bool)u1.Call("/mobile/flow/" + id, "body", new { id })["allowCancel"]);
        Assert.Equal("操作成功，此记录已撤销", (string)u1.Call("/mobile/flow/" + id, "cancel", new { id })["message"]);
        // A cancel sets the instance state to 1 and adds a state 3 transition, the highest one for
        // this flow.
        Assert.Equal((1, 3), (Reload(id).state, Transitions(id).Max(t => t.state)));
        Assert.Equal("已撤销", (string)u1.Call("/mobile/flow/" + id, "body", new { id })["status_desc"]);
    }
}
