/*
 * xUnit facts that seed rows through App.Add, drive pages as a mobile user through Browser.Mobile,
 * and then check the database or the JSON a page returns. They cover several paths: the loop that
 * turns a finished flow instance on an application into a topic, the mobile home, application and
 * meeting pages, the task pager, and file download. All rows share App.Wkey, and list tests tag
 * theirs with App.Unique so they can filter out rows other tests added.
 */
using System.Net;
using Models;
using Wlniao.Flow.Models;
using Xunit;

/// <summary>Topics from approved applications, meetings, and the desktop and mobile home pages.</summary>
public class MeetingTests
{
    /// <summary>
    /// Every seeded application has participants u1,u2, two participant names, one outside
    /// participant and duration 30. Only uid, title, create and files vary, and files defaults to
    /// an empty JSON array.
    /// </summary>
    static Apply Application(string uid, string title, long create, string files = "[]") => App.Add(new Apply
    {
        id = Guid.NewGuid().ToString(), wkey = App.Wkey, uid = uid, title = title, content = "说明", files = files, create = create,
        participant = "u1,u2", participantnames = "张一,钱二", participantothers = "外部专家", department = "办公室", duration = 30
    });

    [Fact]
    public void SyncLoopMakesOneTopicOfAnApprovedApplication()
    {
        var apply = Application("u1", "同步议题", 1);
        // finish 2 with module "apply" is what the sync loop is expected to act on; the orphan
        // points at an application id that does not exist.
        FlowInstance finished(string module_id) => App.Add(new FlowInstance { id = Guid.NewGuid().ToString(), wkey = App.Wkey, module = "apply", module_id = module_id, finish = 2 });
        var flow = finished(apply.id);
        var orphan = finished("missing");
        App.Until(() => { using var db = new MyContext(); return db.Topic.Any(a => a.source == flow.id); });
        // After the topic appears, the pause lets the loop run further passes. This way Single
        // below would catch a duplicate topic, and the orphan's sync of 0 is not just a pass that
        // has not happened yet.
        Thread.Sleep(3500);
        using var db = new MyContext();
        var topic = db.Topic.Single(a => a.source == flow.id);
        Assert.Equal(("同步议题", "张一,钱二", "", 30), (topic.title, topic.participantnames, topic.meeting, topic.duration));
        Assert.NotEqual(0, db.FlowInstance.Single(a => a.id == flow.id).sync);
        Assert.Equal(0, db.FlowInstance.Single(a => a.id == orphan.id).sync);
    }

    [Fact]
    public void MobileHomeListsMyOpenMeetingsByTime()
    {
        var key = App.Unique();
        Meeting meeting(string time, string participant, int state) => App.Add(new Meeting { id = key + time, wkey = App.Wkey, title = "会议" + time, time = time, participant = participant, state = state });
        var later = meeting("2026-12-20 09:00", "[\"u1\",\"u2\"]", 0);
        var sooner = meeting("2026-12-18 14:00", "[\"u2\",\"u1\"]", 0);
        // u11 contains u1 as text, so this meeting checks that membership is matched on whole JSON
        // entries. The state-1 meeting checks that it is left out.
        meeting("2026-12-19 10:00", "[\"u2\",\"u11\"]", 0);
        meeting("2026-12-17 10:00", "[\"u1\"]", 1);
        App.Add(new Topic { id = key + "-1", wkey = App.Wkey, meeting = later.id, participantnames = "甲,乙,丙,丁,戊,己", participantothers = "庚,辛" });
        App.Add(new Topic { id = key + "-2", wkey = App.Wkey, meeting = later.id, participantnames = "甲,,壬", participantothers = "癸,子" });
        var u1 = Browser.Mobile("u1");
        Assert.Contains("/avatar/u1.png", u1.Text("/mobile/enter"));
        var mine = u1.Call("/mobile/enter", "load")["datas"].Where(d => ((string)d["id"]).StartsWith(key)).ToList();
        Assert.Equal(new[] { sooner.id, later.id }, mine.Select(d => (string)d["id"]));
        // sooner has no topics, so its names are empty. For later, both topics' names and outside
        // names are joined in order, with blanks and repeats dropped. 甲 to 己, then 庚, 辛, 壬 and 癸
        // make ten entries; 子 would be the eleventh, so the list stops and " 等" is appended.
        Assert.Equal(("", "甲,乙,丙,丁,戊,己,庚,辛,壬,癸 等"), ((string)mine[0]["names"], (string)mine[1]["names"]));
    }

    [Fact]
    public void MobileApplyShowsFilesAndParticipants()
    {
        var apply = Application("u1", "带附件", 1, "[{\"name\":\"议程.pdf\",\"url\":\"/upload/k1\"}]");
        var u1 = Browser.Mobile("u1");
        Assert.Equal(HttpStatusCode.OK, u1.Get("/mobile/apply?id=" + apply.id).StatusCode);
        Assert.Equal("您查看的记录无效", (string)u1.Call("/mobile/apply", "body", new { id = "none" })["message"]);
        var body = u1.Call("/mobile/apply", "body", new { id = apply.id });
        Assert.Equal(("带附件", "张一,钱二,外部专家"), ((string)body["title"], (string)body["participant"]));
        // With file_preview off, each file gets a download link with its title and path escaped,
        // and an empty preview.
        Assert.Equal(("/download?title=%E8%AE%AE%E7%A8%8B.pdf&path=%2Fupload%2Fk1", ""), ((string)body["files"][0]["download"], (string)body["files"][0]["preview"]));
        using (var db = new MyContext())
        {
            // The setting is switched on for one call and switched back before any assertion, so a
            // failing check cannot leave preview on for other tests.
            db.Setting.Single(a => a.wkey == App.Wkey).file_preview = 1;
            db.SaveChanges();
        }
        var preview = (string)u1.Call("/mobile/apply", "body", new { id = apply.id })["files"][0]["preview"];
        using (var db = new MyContext())
        {
            db.Setting.Single(a => a.wkey == App.Wkey).file_preview = 0;
            db.SaveChanges();
        }
        Assert.Equal("https://view.officeapps.live.com/op/view.aspx?src=" + Uri.EscapeDataString("http://localhost" + (string)body["files"][0]["download"]), preview);
    }

    [Fact]
    public void MeetingShowsItsTopicsInOrder()
    {
        var meeting = App.Add(new Meeting { id = App.Unique(), wkey = App.Wkey, title = "周例会" });
        App.Add(new Topic { id = meeting.id + "-1", wkey = App.Wkey, meeting = meeting.id, title = "第一项", files = "[{\"name\":\"a.doc\",\"url\":\"/upload/a\"}]" });
        App.Add(new Topic { id = meeting.id + "-2", wkey = App.Wkey, meeting = meeting.id, title = "第二项", files = "[]" });
        App.Add(new Topic { id = meeting.id + "-3", wkey = App.Wkey, meeting = meeting.id, title = "第三项", files = null });
        var u1 = Browser.Mobile("u1");
        Assert.Equal(HttpStatusCode.OK, u1.Get("/mobile/meet/" + meeting.id).StatusCode);
        var body = u1.Call("/mobile/meet/" + meeting.id, "body", new { id = meeting.id });
        // Topics are numbered from 1 in the order they were added. A files value of "[]" and a
        // null files both count as zero files.
        Assert.Equal(new[] { "1:第一项:1", "2:第二项:0", "3:第三项:0" }, body["topics"].Select(t => t["serial"] + ":" + t["title"] + ":" + t["files"].Count()));
        Assert.Equal("您查看的记录无效", (string)u1.Call("/mobile/meet/x", "body", new { id = "x" })["message"]);
    }

    [Fact]
    public void TaskPageListsMyApplicationsInRange()
    {
        var key = App.Unique();
        long day(int month, int date) => new DateTimeOffset(2026, month, date, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        var march10 = Application("u4", "预算" + key, day(3, 10));
        var march20 = Application("u4", "其他" + key, day(3, 20));
        var april = Application("u4", "决算" + key, day(4, 5), "not json");
        Application("u1", "别人的" + key, day(3, 12));
        var u4 = Browser.Mobile("u4");
        // The page offers a 本季度 option whose value is start|end. Today must fall inside that
        // range, and the range must start in a quarter's first month.
        var quarter = System.Text.RegularExpressions.Regex.Match(u4.Text("/task"), "value=\"(.*?)\\|(.*?)\">本季度").Groups;
        Assert.InRange(DateTime.Now.Date, DateTime.Parse(quarter[1].Value), DateTime.Parse(quarter[2].Value));
        Assert.Contains(DateTime.Parse(quarter[1].Value).Month, new[] { 1, 4, 7, 10 });
        var all = u4.Call("/task", "pager", query: "&key=" + key);
        // Only u4's rows come back, newest create first. April's files value is not JSON and
        // yields an empty list.
        Assert.Equal(new[] { april.id, march20.id, march10.id }, all["rows"].Select(r => (string)r["id"]));
        Assert.Equal((0, 2), (all["rows"][0]["files"].Count(), (int)all["rows"][0]["count"]));
        var ms = day(3, 15) * 1000;
        // start and end are sent in milliseconds. end is midnight UTC at the start of March 20
        // (noon minus 43200 s), yet the noon March 20 row is returned, so end is expected to cover
        // that whole day.
        var range = u4.Call("/task", "pager", query: "&key=" + key + "&start=" + ms + "&end=" + (day(3, 20) - 43200) * 1000);
        Assert.Equal(new[] { march20.id }, range["rows"].Select(r => (string)r["id"]));
        var paged = u4.Call("/task", "pager", query: "&key=" + key + "&page=2&size=1");
        // With size 1, page 2 holds the second newest row, and total still counts all three.
        Assert.Equal((3, march20.id), ((int)paged["total"], (string)paged["rows"].Single()["id"]));
    }

    [Fact]
    public void DownloadReturnsTheStoredFileUnderItsTitle()
    {
        var key = App.Unique();
        File.WriteAllText(Path.Combine(App.Storage, "upload", key), "minutes");
        var u1 = Browser.Mobile("u1");
        var file = u1.Get("/download?title=" + Uri.EscapeDataString("纪要.txt") + "&path=" + Uri.EscapeDataString("/upload/" + key));
        // FileNameStar carries the title in the extended filename form, so the non-ASCII name
        // survives. A path with no stored file gives 404.
        Assert.Equal(("minutes", "纪要.txt"), (file.Content.ReadAsStringAsync().Result, file.Content.Headers.ContentDisposition.FileNameStar));
        Assert.Equal(HttpStatusCode.NotFound, u1.Get("/download?title=x&path=" + Uri.EscapeDataString("/upload/none")).StatusCode);
    }
}
