/*
 * Starts two background tasks and then runs the Kestrel web host on the main thread. Main does not
 * wait for either task. One task loops forever on a fresh MyContext each pass, and on every third
 * tick it turns finished apply approvals into Topic rows and sends DingTalk work notices for flow
 * transitions not yet announced. The other task applies pending EF migrations once, and nothing
 * orders it against the loop or the host.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Models;
using Wlniao;
using Wlniao.Dingtalk;
using Wlniao.Flow;
using Wlniao.Flow.Models;
using Wlniao.Text;
using Wlniao.Log;
using System.IO;

public class Program
{
    public static string access_token = "";
    public static void Main(string[] args)
    {
        // Background loop ticking every 500 ms. tick starts at the Unix time and rises by one per
        // tick, so it is a tick counter and not a clock.
        Task.Run(() =>
        {
            try
            {
                var tick = DateTools.GetUnix();
                // The using declaration disposes the context at the end of each pass, so no
                // tracked entities carry over between passes. An exception outside the inner try
                // blocks, such as one from building the context, reaches the outer catch and ends
                // the loop for good.
                while (true)
                {
                    using MyContext db = new MyContext();
                    #region 议题同步
                    // tick % 3 == 0 runs the topic sync once every three ticks, about every 1.5 s.
                    if (tick % 3 == 0)
                    {
                        try
                        {
                            // finish == 2 marks a finished instance, and sync == 0 marks one not
                            // yet copied. The list is loaded before the loop so the rows can be
                            // updated while iterating, newest first.
                            foreach (var flow in db.FlowInstance.Where(a => a.finish == 2 && a.sync == 0).OrderByDescending(a => a.create).ToList())
                            {
                                if (flow.module == "apply")
                                {
                                    var apply = db.Apply.Where(a => a.id == flow.module_id && a.wkey == flow.wkey).FirstOrDefault();
                                    if (apply != null)
                                    {
                                        // Any nonzero value takes the instance out of the query on
                                        // later passes.
                                        flow.sync = tick;
                                        db.Add(apply.SyncCreate(flow.id));
                                        db.Update(flow);
                                        try
                                        {
                                            // One SaveChanges commits the new Topic and the sync
                                            // mark together.
                                            db.SaveChanges();
                                        }
                                        catch (Exception ex)
                                        {
                                            // Neither is kept: this instance stays unsynced for the
                                            // next pass, and the rest of this pass goes on.
                                            db.ChangeTracker.Clear();
                                            Loger.Error("议题同步错误：" + ex.GetBaseException().Message);
                                        }
                                    }
                                }
                            }
                        }
                        catch  { }
                    }
                    #endregion 议题同步

                    #region 消息推送
                    if (tick % 3 == 0)
                    {
                        try
                        {
                            // notice_time == 0 marks a transition whose notice has not been sent
                            // yet. These rows are also handled newest first.
                            foreach (var history in db.FlowTransition.Where(a => a.notice_time == 0).OrderByDescending(a => a.create).ToList())
                            {
                                var setting = db.Setting.Where(a => a.wkey == history.wkey).FirstOrDefault();
                                var instance = db.FlowInstance.Where(a => a.id == history.instance_id && a.wkey == history.wkey).FirstOrDefault();
                                if (setting == null || instance == null)
                                {
                                    // With no instance or tenant row there is nothing to tell; the
                                    // rest of the notices still go out.
                                    continue;
                                }
                                // An empty description yields the lines of an empty string, and
                                // each line later becomes its own small heading in the card.
                                var descs = (string.IsNullOrEmpty(instance.description) ? "" : instance.description).SplitBy("\n");
                                var text = "";
                                var markdown = "";
                                // For example, finish 2 with state 0 gives the approved text and
                                // state 1 gives the rejected-and-ended text. A transition with
                                // state 0 that is not finished falls to the last branch and asks
                                // the user to act on the instance title.
                                if (history.finish == 2 && history.state == 0)
                                {
                                    text = "您有" + instance.scheme_title + "已审批通过";
                                } else if (history.state == 1)
                                {
                                    text = "您有" + instance.scheme_title + "已驳回终止";
                                }
                                else if (history.state == 2)
                                {
                                    text = "您有" + instance.scheme_title + "已驳回复审";
                                }
                                else if (history.state == 3)
                                {
                                    text = "您有" + instance.scheme_title + "已撤销";
                                }
                                else
                                {
                                    text = instance.title + "需要您处理";
                                }
                                // The detail link uses the tenant's webhost over plain http. Its
                                // path reaches the mobile controller's flow action with the
                                // instance id as path1.
                                var url = "http://" + setting.webhost + "/mobile/flow/" + instance.id;
                                markdown += "## " + (string.IsNullOrEmpty(instance.scheme_title) ? "流程审批" : instance.scheme_title);
                                markdown += "\n#### " + text;
                                foreach (var tmpdesc in descs)
                                {
                                    markdown += "\n###### " + tmpdesc;
                                }
                                // Ends the card with a heading line holding only a full-width
                                // space.
                                markdown += "\n###### \u3000";
                                // Anonymous object sent as a DingTalk action card, with one
                                // vertical-orientation button that opens the detail link.
                                var tmpCard = new
                                {
                                    msgtype = "action_card",
                                    action_card = new
                                    {
                                        title = text,
                                        markdown = markdown,
                                        btn_orientation = "0",
                                        btn_json_list = new List<object> { new { title = "查看详情", action_url = url } }
                                    }
                                };
                                // The client is built per notice from the tenant's own app key and
                                // secret, so each tenant sends through its own app.
                                var client = new Wlniao.Dingtalk.ClientMessage(setting.ding_appkey, setting.ding_secret);
                                var result = client.SendCorpMessage(tmpCard, setting.ding_agentid, history.notice_userid);
                                // Only a success stores the message id and sets notice_time, so a
                                // failed send leaves the row at 0 and it is retried on a later
                                // pass. An exception here skips the remaining notices until the
                                // next pass.
                                if(result.success)
                                {
                                    history.notice_msgid = result.data;
                                    history.notice_time = tick;
                                    db.Update(history);
                                    db.SaveChanges();
                                }
                            }
                        }
                        catch { }
                    }
                    #endregion 消息推送
                    // The tick moves by one after both sections, and with the 500 ms delay the
                    // 3-tick gate runs the work roughly every 1.5 s.
                    tick++;
                    Task.Delay(500).Wait();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        });
        Task.Run(() =>
        {
            try
            {
                try
                {
                    using (MyContext db = new MyContext())
                    {
                        // Applies any pending migrations. A failure is logged and the app keeps
                        // running.
                        db.Database.Migrate();
                        db.SaveChanges();
                    }
                }
                catch (Exception e)
                {
                    Loger.Error("初始化数据库错误：" + e.Message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        });

        var host = new WebHostBuilder()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .UseStartup<Startup>()
            .UseKestrel(o =>
            {
                // Listens on all interfaces at the port taken from XCore.ListenPort.
                o.Listen(IPAddress.Any, XCore.ListenPort);
                o.Limits.MaxConcurrentConnections = 100;
                o.Limits.MaxConcurrentUpgradedConnections = 100;
                // Request bodies are capped at 10 × 1024 × 1024 = 10,485,760 bytes, and both
                // connection kinds are capped at 100.
                o.Limits.MaxRequestBodySize = 10 * 1024 * 1024;
            })
            .Build();

        // Blocks Main until the host shuts down, and the background tasks run alongside it.
        host.Run();
    }
}
