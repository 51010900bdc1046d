/*
 * Checks the console's use of the chat platform: the settings check, the signed JS-API script, the
 * department and member directory, QR login confirmed from a phone, chat messages, file upload and
 * send, and the background loop that pushes flow notices. Values such as testkey, dingtestcorp and
 * the company name are the fixed ones the test setup supplies. Calls made to the platform are
 * looked up afterwards with App.Sent, given a call kind and a piece of text, and each result has a
 * record body and an id.
 */
using System.Text.RegularExpressions;
using Models;
using Wlniao;
using Wlniao.Flow.Models;
using Xunit;

/// <summary>The chat platform: settings check, directory, sign-in and QR login, messages, files, notices.</summary>
public class DingtalkTests
{
    [Fact]
    public void SettingCheckAsksThePlatform()
    {
        var admin = Browser.Admin();
        var form = new { organ = "x", ding_corpid = "dingtestcorp", ding_agentid = "9001", ding_appkey = "testkey", ding_secret = "testsecret" };
        // check validates the same fields as save before it reaches the platform; a wrong secret
        // is reported as an invalid key or secret, and a valid form returns the company name in
        // data.
        Assert.Equal("钉钉企业CorpId未填写，请填写", (string)admin.Call("/setting", "check", form with { ding_corpid = "" })["message"]);
        Assert.Equal("钉钉应用Secret未填写，请填写", (string)admin.Call("/setting", "check", form with { ding_secret = "" })["message"]);
        Assert.Equal("您填写的AppKey或AppSecret无效，请检查输入是否正确", (string)admin.Call("/setting", "check", form with { ding_secret = "wrong" })["message"]);
        Assert.Equal("测试公司", (string)admin.Call("/setting", "check", form)["data"]);
    }

    [Fact]
    public void JsApiIsSignedInsideTheChatApp()
    {
        // Without the chat app's user agent the script is still served, but with empty corpId and
        // agentId.
        Assert.Contains("corpId:'',agentId:'',", new Browser().Text("/dingtalk.js"));
        // The second argument supplies the page URL the signature covers, the same URL the SHA1
        // check below uses.
        var js = new Browser("Mozilla/5.0 DingTalk/7.0").Text("/dingtalk.js", "http://localhost/mobile/enter");
        // Groups 1 to 5 are corpId, agentId, timeStamp, nonceStr and signature, read from the
        // script text.
        var sign = Regex.Match(js, "corpId:'(.*?)',agentId:'(.*?)',timeStamp:'(.*?)',nonceStr:'(.*?)',signature:'(.*?)'").Groups;
        var ticket = new Wlniao.Dingtalk.Client("testkey", "testsecret").GetTicket(false);
        Assert.Equal(("dingtestcorp", "9001"), (sign[1].Value, sign[2].Value));
        // The signature is lower-case hex SHA1 of jsapi_ticket, noncestr, timestamp and url joined
        // as key=value pairs with & in that order; the ticket fetched here with GetTicket(false)
        // must be the one the page signed with.
        Assert.Equal(Encryptor.GetSHA1("jsapi_ticket=" + ticket + "&noncestr=" + sign[4] + "&timestamp=" + sign[3] + "&url=http://localhost/mobile/enter").ToLower(), sign[5].Value);
    }

    [Fact]
    public void DirectoryListsDepartmentsAndPagesMembers()
    {
        var browser = new Browser();
        // depts=2 returns the departments flat: the root department 1 lists no children, while
        // department 2 lists one subdepartment followed by two members whose name is null and
        // whose key is userid_ plus the user id.
        var flat = browser.Call("/dingtalk/contact", "", query: "&depts=2")["data"];
        Assert.Equal(("1", "测试公司", 0), ((string)flat[0]["id"], (string)flat[0]["name"], flat[0]["children"].Count()));
        var office = flat.Single(d => (string)d["id"] == "2")["children"];
        Assert.Equal(new[] { "一组", null, null }, office.Select(c => (string)c["name"]));
        Assert.Equal(new[] { "userid_u1", "userid_u2" }, office.Skip(1).Select(c => (string)c["key"]));
        // tree returns a single root holding five children.
        var tree = browser.Call("/dingtalk/contact", "tree")["data"].Single();
        Assert.Equal(5, tree["children"].Count());
        // Department 6 is expected to give 150 members both here and from
        // /dingtalk/departmentusers, and department 7 exactly 100 there.
        Assert.Equal(150, browser.Call("/dingtalk/contact", "", query: "&dept=6")["data"].Count());
        // The department list ends with the two spellings of other, in this order.
        Assert.Equal(new[] { "其它", "其他" }, browser.Call("/dingtalk/departments", "").TakeLast(2).Select(d => (string)d["name"]));
        Assert.Equal(100, browser.Call("/dingtalk/departmentusers", "", query: "&dept=7").Count());
        Assert.Equal(150, browser.Call("/dingtalk/departmentusers", "", query: "&dept=6").Count());
    }

    [Fact]
    public void MobileUserConfirmsTheDesktopQrCode()
    {
        // An unknown sign-in code from inside the chat app is redirected to the desktop login.
        Assert.Equal("/login", new Browser("DingTalk").Get("/mobile/enter?code=code-nobody").Headers.Location.ToString());
        var code = App.Unique();
        // A pending QR row holds token code for u2; confirming from u1's phone rewrites its userid
        // to u1, and a desktop login with that token then yields a session for u1.
        App.Add(new Account { id = Guid.NewGuid().ToString(), wkey = App.Wkey, userid = "u2", qrtoken = code });
        var u1 = Browser.Mobile("u1");
        Assert.Contains("确认登录", u1.Text("/qrscan/" + code));
        Assert.True((bool)u1.Call("/qrscan/" + code, "confirm")["success"]);
        using (var db = new MyContext())
        {
            Assert.Equal("u1", db.Account.Single(a => a.qrtoken == code).userid);
        }
        var desktop = new Browser();
        // Empty and unknown tokens fail, and only the confirmed token logs in.
        Assert.False((bool)desktop.Call("/login", "qrtoken", new { code = "" })["success"]);
        Assert.False((bool)desktop.Call("/login", "qrtoken", new { code = "unknown" })["success"]);
        Assert.True((bool)desktop.Call("/login", "qrtoken", new { code })["success"]);
        Assert.Equal("sid:u1", desktop.Text("/clear"));
    }

    [Fact]
    public void FlowPageSendsAMessageToAChat()
    {
        var text = App.Unique();
        // Json posts a raw JSON body; cid in the query names the chat, and the recorded
        // chatmessage is expected to carry sender u1 and cid chat1.
        var ret = Browser.Mobile("u1").Json("/mobile/flow/x", "sendto", "{\"msgtype\":\"text\",\"text\":{\"content\":\"" + text + "\"}}", "&cid=chat1");
        Assert.True((bool)ret["success"]);
        var sent = App.Sent("chatmessage", text).Single()["record"];
        Assert.Equal(("u1", "chat1"), ((string)sent["sender"], (string)sent["cid"]));
    }

    [Fact]
    public void ApplyFileIsUploadedOnceThenSentToMyChat()
    {
        var key = App.Unique();
        // The file lies at the upload folder under App.Storage, named by key, and its FileRecord
        // has no media_id yet, so the first upload must send it to the platform.
        File.WriteAllText(Path.Combine(App.Storage, "upload", key), "agenda");
        App.Add(new FileRecord { key = key, name = key + ".pdf" });
        App.Add(new Apply { id = Guid.NewGuid().ToString(), wkey = App.Wkey, uid = "u1", files = "[{\"name\":\"" + key + ".pdf\",\"url\":\"/upload/" + key + "\"}]" });
        // This file already has a media id but belongs to an Apply of another wkey and user; both
        // upload and send are expected to be refused for it.
        var foreign = App.Add(new FileRecord { key = App.Unique(), name = "other.pdf", media_id = "@other" });
        App.Add(new Apply { id = Guid.NewGuid().ToString(), wkey = "other", uid = "x", files = "[{\"name\":\"other.pdf\",\"url\":\"/upload/" + foreign.key + "\"}]" });
        var u1 = Browser.Mobile("u1");
        Assert.False((bool)u1.Call("/mobile/apply", "upload", new { foreign.key })["success"]);
        Assert.False((bool)u1.Call("/mobile/apply", "send", new { foreign.key })["success"]);
        var media = (string)u1.Call("/mobile/apply", "upload", new { key })["media_id"];
        // A second upload returns the same media_id and only one upload call is recorded, so the
        // id is reused rather than uploaded again.
        Assert.Equal(media, (string)u1.Call("/mobile/apply", "upload", new { key })["media_id"]);
        Assert.Single(App.Sent("upload", key + ".pdf"));
        Assert.True((bool)u1.Call("/mobile/apply", "send", new { key })["success"]);
        // send posts a singlechat carrying that media id to u1, the user whose session made the
        // call.
        Assert.Equal("u1", (string)App.Sent("singlechat", media).Single()["record"]["userid"]);
        Assert.Equal("操作失败，请尝试再次提交", (string)u1.Call("/mobile/apply", "send", new { key = "none" })["message"]);
    }

    [Fact]
    public void PushLoopSendsEachNoticeOnceAsAnActionCard()
    {
        var instance = App.Add(new FlowInstance { id = Guid.NewGuid().ToString(), wkey = App.Wkey, title = "张一的申请", scheme_title = "议题申报", description = "议题名称：预算" });
        // Builds a stored transition for the instance; state and finish choose the card title, and
        // notice_userid the receiver.
        FlowTransition notice(int state, int finish, string to) => App.Add(new FlowTransition { id = Guid.NewGuid().ToString(), wkey = App.Wkey, instance_id = instance.id, state = state, finish = finish, notice_userid = to });
        // State 0 with finish 2 gives the approved title, state 1 the rejected-and-ended title,
        // state 2 the sent-back title, state 3 the cancelled title, and state 0 with finish 0 a
        // to-do title built from the instance title; the sorted comparison below checks each pair.
        var rows = new[] { notice(0, 2, "u1"), notice(1, 1, "u1"), notice(2, 0, "u2"), notice(3, 1, "u1"), notice(0, 0, "u3") };
        // The row for an unknown user is expected to keep notice_time 0 even after the loop has
        // sent all the others.
        var ghost = notice(0, 0, "ghost");
        // A row whose instance does not exist sits beside the others; the loop is still expected
        // to mark every row in rows.
        App.Add(new FlowTransition { id = Guid.NewGuid().ToString(), wkey = App.Wkey, instance_id = "missing", create = Wlniao.DateTools.GetUnix(), notice_userid = "u1" });
        // The push loop runs in the background, so Until polls until each listed row has a
        // notice_time above 0.
        App.Until(() => { using var db = new MyContext(); return rows.All(r => db.FlowTransition.Single(a => a.id == r.id).notice_time > 0); });
        // Exactly five cards link to this instance's page, so each notice is sent once.
        var cards = App.Sent("corpmessage", "/mobile/flow/" + instance.id);
        Assert.Equal(new[] { "u1:您有议题申报已审批通过", "u1:您有议题申报已驳回终止", "u2:您有议题申报已驳回复审", "u1:您有议题申报已撤销", "u3:张一的申请需要您处理" }.OrderBy(a => a),
            cards.Select(c => c["record"]["userid"] + ":" + c["record"]["msg"]["action_card"]["title"]).OrderBy(a => a));
        // The card markdown includes the instance description as a level-six heading.
        Assert.Contains("###### 议题名称：预算", (string)cards[0]["record"]["msg"]["action_card"]["markdown"]);
        using (var db = new MyContext())
        {
            Assert.Equal(0, db.FlowTransition.Single(a => a.id == ghost.id).notice_time);
        }
    }
}
