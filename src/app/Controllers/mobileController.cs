/*
 * Serves the mobile pages of the app: each action renders its view by default and, when the
 * inherited `method` value names an operation, answers with JSON instead. Every query is limited
 * to the caller's `_wkey`, and write operations check who `_sid` is against the user lists stored
 * on the record. One `MyContext` is shared by all actions of a controller instance and released in
 * `Dispose`. Write branches stage inserts and updates on that context and commit them with a
 * single `SaveChanges`; a count of zero is reported as a failure. File branches call the Dingtalk
 * clients using the stored app key and secret, and a media id that has been uploaded once is
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Models;
using Wlniao;
using Wlniao.Text;
using Wlniao.Data;
using Wlniao.Flow;
using Wlniao.Flow.Models;
using Wlniao.Dingtalk;
using Wlniao.IO;
using app.Business;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Wlniao.XServer;

namespace app.Controllers
{
    /// <summary>
    /// Members used here but not declared, such as method, _sid, _wkey and the request helpers,
    /// come from the AuthController base.
    /// </summary>
    public class mobileController : AuthController
    {
        /// <summary>
        /// All branches query and save through this one context, so entities loaded by an action
        /// stay tracked until the controller is disposed.
        /// </summary>
        protected MyContext db = new MyContext();
        /// <summary>
        /// Disposes the shared context before the base cleanup so its resources are freed together
        /// with the controller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            db.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// With method "load" this returns the caller's meeting list as JSON; otherwise it renders
        /// the page with a pending-approval count and the caller's avatar.
        /// </summary>
        public IActionResult enter()
        {
            if (method == "load")
            {
                var datas = new List<object>();
                // participant is stored as text holding quoted ids, so the filter looks for the
                // caller's id wrapped in double quotes, which keeps an id from matching inside a
                // longer one. Only meetings with state 0 are listed; ToList runs the query first,
                // and the ordering by time is then done in memory.
                foreach (var row in db.Meeting.Where(a => a.wkey == _wkey && a.state == 0 && a.participant.Contains("\"" + _sid + "\"")).ToList().OrderBy(a => a.time))
                {
                    // Each topic of the meeting contributes "participantnames,participantothers";
                    // all of these are joined, split again with SplitBy and passed through
                    // Distinct, so a name shared by two topics is listed once.
                    var names = StringUtil.Join(db.Topic.Where(a => a.meeting == row.id).Select(a => a.participantnames + "," + a.participantothers).ToArray()).SplitBy().Distinct().ToArray();
                    datas.Add(new
                    {
                        row.id,
                        row.time,
                        row.title,
                        row.address,
                        names = StringUtil.Join(names.Take(10).ToArray()) + (names.Length > 10 ? " 等" : "")
                    });
                }
                return Json(new
                {
                    datas,
                    success = true
                });
            }
            // Counts instances waiting on the caller: state 0, finish below 2, and the caller
            // first in activity_uidlist, either as the only entry or followed by a comma. A caller
            // who is second or later in the list is not counted.
            ViewBag.Need = db.FlowInstance.Count(a => a.wkey == _wkey && a.state == 0 && a.finish < 2 && (a.activity_uidlist == _sid || a.activity_uidlist.StartsWith(_sid + ",")));
            ViewBag.Avatar = app.Business.User.GetAvatar(_wkey, _sid);
            return View();
        }
        public void Test(string id)
        {

        }
        /// <summary>
        /// The scanned code arrives as a route segment; a plain request renders the confirm page,
        /// and method "confirm" binds the code.
        /// </summary>
        [Route("qrscan/{code}")]
        public IActionResult qrscan(string code)
        {
            // Stores the code as the caller's qrtoken, and creates the account row the first time
            // a caller confirms.
            if (method == "confirm")
            {
                var account = db.Account.Where(a => a.userid == _sid && a.wkey == _wkey).FirstOrDefault();
                if (account == null)
                {
                    account = new Models.Account()
                    {
                        id = Guid.NewGuid().ToString(),
                        wkey = _wkey,
                        userid = _sid,
                        qrtoken = code,
                        create = DateTools.GetUnix()
                    };
                    db.Add(account);
                }
                else
                {
                    account.qrtoken = code;
                    db.Update(account);
                }
                // Clears the same code from every other account with this _wkey, so after the save
                // at most one userid holds a given code.
                foreach (var row in db.Account.Where(a => a.qrtoken == code && a.userid != _sid && a.wkey == _wkey).ToList())
                {
                    row.qrtoken = "";
                    db.Update(row);
                }
                // The caller's row and the cleared rows are committed together; zero affected rows
                // is reported to the client as a failure.
                if (db.SaveChanges() > 0)
                {
                    return Json(new
                    {
                        success = true
                    });
                }
                else
                {
                    return Json(new
                    {
                        success = false,
                        message = "操作失败,请尝试再次提交"
                    });
                }
            }
            return View();
        }
        /// <summary>
        /// Handles one flow instance. The id comes from the posted form, and every branch first
        /// reloads the row restricted to the caller's _wkey.
        /// </summary>
        public IActionResult flow()
        {
            if (method == "body")
            {
                string id = PostRequest("id");
                // An empty id skips the query entirely, and an id that belongs to another _wkey
                // finds no row, so both are reported as invalid.
                var row = string.IsNullOrEmpty(id) ? null : db.FlowInstance.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new
                    {
                        success = false,
                        message = "您查看的记录无效"
                    });
                }
                // Any _sid other than the literal "super" must appear among the creator, previous
                // or active users to view the record.
                if (_sid != "super")
                {
                    // Wrapping the joined lists in commas lets one Contains test match whole ids.
                    // With creator u1, previous u2 and active u3, users is ",u1,u2,u3,", so ",u2,"
                    // matches and ",u" does not.
                    string users = "," + row.create_uid + "," + row.previous_uidlist + "," + row.activity_uidlist + ",";
                    if (!users.Contains("," + _sid + ","))
                    {
                        return Json(new
                        {
                            success = false,
                            message = "您无权查看当前记录"
                        });
                    }
                }
                //根据记录重新计算状态
                string status = row.GetStatus();
                // A state above 0 takes priority over everything else. While finish is below 2,
                // the text says who must act next; once finished, the row's own GetStatus text is
                // used.
                if (row.state > 0)
                {
                    status = "已撤销";
                }
                else if (row.finish < 2)
                {
                    // There is no active user and the caller is the creator, so the creator must
                    // pick an approver.
                    if (string.IsNullOrEmpty(row.activity_uidlist) && row.create_uid == _sid)
                    {
                        status = "请指定审批人";
                    }
                    else if (row.activity_uidlist == _sid || row.activity_uidlist.StartsWith(_sid + ","))
                    {
                        status = "等待我处理";
                    }
                    else
                    {
                        // Names the first active user. If activity_uidlist splits to nothing, the
                        // creator is named instead.
                        status = "等待" + app.Business.User.GetName(row.wkey, row.activity_uidlist.SplitBy().FirstOrDefault() ?? row.create_uid) + "处理";
                    }
                }
                else
                {
                    status = row.GetStatus();
                }
                // status carries GetStatus unchanged, while status_desc carries the
                // caller-specific text computed above. module_url is blanked for rows with state
                // above 0.
                return Json(new
                {
                    row.id,
                    row.title,
                    row.finish,
                    module_url = row.state > 0 ? "" : row.module_url,
                    trigger = Wlniao.Convert.ToTimeString(DateTools.Convert(row.create)),
                    create_uid = StringUtil.GetTitleCase(app.Business.User.GetName(row.wkey, row.create_uid)),
                    create_avatar = app.Business.User.GetAvatar(row.wkey, row.create_uid),
                    allowCancel = row.state == 0 && row.finish < 2 && row.create_uid == _sid,
                    allowVerify = row.state == 0 && row.finish < 2 && (row.activity_uidlist == _sid || row.activity_uidlist.StartsWith(_sid + ",")),
                    allowReject = row.state == 0 && row.finish < 2 && string.IsNullOrEmpty(row.activity_uidlist) && (row.create_uid == _sid || row.previous_uidlist.EndsWith("," + _sid)),
                    color = row.GetColor(),
                    status = row.GetStatus(),
                    success = true,
                    status_desc = status
                });
            }
            // cancel asks the instance to withdraw on behalf of the caller. An empty returned
            // message means the request was accepted, so the changed row and a transition record
            // are saved together.
            if (method == "cancel")
            {
                string id = PostRequest("id");
                var row = string.IsNullOrEmpty(id) ? null : db.FlowInstance.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new
                    {
                        success = false,
                        message = "您当前操作的记录无效"
                    });
                }
                // The runtime supplies currentNode, whose name is recorded as the transition's
                // from_name.
                FlowRuntime runtime = new FlowRuntime(row);
                string message = row.NodeCancel(_sid);
                if (string.IsNullOrEmpty(message))
                {
                    // to_id and to_name stay empty because a cancelled instance moves to no node.
                    // state 3 is the value history labels as withdrawn, and finish 1 makes history
                    // stop at this entry.
                    var trans = new FlowTransition()
                    {
                        id = Guid.NewGuid().ToString(),
                        create = DateTools.GetUnix(),
                        wkey = _wkey,
                        userid = _sid,
                        remarks = "",
                        username = app.Business.User.GetName(_wkey, _sid),
                        instance_id = row.id,
                        from_id = row.activity_id,
                        from_name = runtime.currentNode.name,
                        to_id = "",
                        to_name = "",
                        finish = 1,
                        state = 3
                    };
                    db.Add(trans);
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "操作成功，此记录已撤销"
                        });
                    }
                    else
                    {
                        return Json(new
                        {
                            success = false,
                            message = "操作失败，请尝试重新提交"
                        });
                    }
                }
                else
                {
                    // A non-empty message from NodeCancel is the refusal reason and is shown to
                    // the client as it is.
                    return Json(new
                    {
                        success = false,
                        message = message
                    });
                }
            }
            // reject sends the instance back: NodeReject receives the remarks, the target node
            // from reject_node and the caller's display name, and any non-empty return is an
            // error.
            if (method == "reject")
            {
                string id = PostRequest("id");
                var row = string.IsNullOrEmpty(id) ? null : db.FlowInstance.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new
                    {
                        success = false,
                        message = "您当前操作的记录无效"
                    });
                }
                string message = row.NodeReject(_sid, PostRequest("remarks"), PostRequest("reject_node"), app.Business.User.GetName(_wkey, _sid));
                if (!string.IsNullOrEmpty(message))
                {
                    return Json(new
                    {
                        success = false,
                        message = message
                    });
                }
                // Transitions produced by NodeReject get the row's wkey before they are added, so
                // the _wkey-filtered history query can find them.
                foreach (var trans in row.AddTransitionRows)
                {
                    trans.wkey = row.wkey;
                    db.Add(trans);
                }
                // When settings exist, the work record is synced through a ClientWorker built from
                // the stored app key and secret. Without settings this step is skipped and the
                // save still goes ahead.
                var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                if (setting != null)
                {
                    row.SyncWorkrecord(new ClientWorker(setting.ding_appkey, setting.ding_secret), setting.webhost);
                }
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new
                    {
                        success = true,
                        message = "操作成功，流程已驳回"
                    });
                }
                else
                {
                    return Json(new
                    {
                        success = false,
                        message = "操作失败，请尝试重新提交"
                    });
                }
            }
            // verify records the caller's approval. NodeVerify may move the instance to another
            // node, keep it on the same node, or finish it, and it leaves the new transitions in
            // AddTransitionRows.
            if (method == "verify")
            {
                string id = PostRequest("id");
                var row = string.IsNullOrEmpty(id) ? null : db.FlowInstance.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new
                    {
                        success = false,
                        message = "您当前操作的记录无效"
                    });
                }
                string message = row.NodeVerify(_sid, PostRequest("remarks"), app.Business.User.GetName(_wkey, _sid), new Wlniao.Flow.Models.FlowInstance.Notice(Test));
                if (!string.IsNullOrEmpty(message))
                {
                    return Json(new
                    {
                        success = false,
                        message = message
                    });
                }
                // preid ends up as the to_id of the last new transition; the result message later
                // compares it with the runtime's current node.
                string preid = "";
                foreach (var trans in row.AddTransitionRows)
                {
                    trans.wkey = row.wkey;
                    preid = trans.to_id;
                }
                var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                if (setting != null)
                {
                    row.SyncWorkrecord(new ClientWorker(setting.ding_appkey, setting.ding_secret), setting.webhost);
                }
                // Unlike reject, the transitions are added in one AddRange after the loop has set
                // their wkey.
                db.AddRange(row.AddTransitionRows);
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    Test(row.AddTransitionRows[0].id);
                    // finish 2 means the instance is complete. Otherwise, if the current node
                    // still equals preid, the instance stayed where it was and is waiting on other
                    // signers; in any other case the message names the next node.
                    if (row.finish == 2)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "审核成功，流程已处理完成"
                        });
                    }
                    else if (row.wfruntime.currentNodeId == preid)
                    {
                        return Json(new
                        {
                            success = true,
                            message = "审核成功，等待会签继续进行"
                        });
                    }
                    return Json(new
                    {
                        success = true,
                        message = "审核成功，流程已转入 " + row.wfruntime.nextNode.name
                    });
                }
                else
                {
                    return Json(new
                    {
                        success = false,
                        message = "操作失败，请尝试重新提交"
                    });
                }
            }
            // Builds the timeline: the creation entry first, then the recorded transitions in time
            // order up to the first finishing one, then a placeholder for the pending step. Unlike
            // body, "super" has no exemption here, and a caller outside the user lists receives an
            // empty array rather than an error.
            if (method == "history")
            {
                string id = PostRequest("id");
                var datas = new List<object>();
                var row = string.IsNullOrEmpty(id) ? null : db.FlowInstance.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row != null && ("," + row.create_uid + "," + row.previous_uidlist + "," + row.activity_uidlist + ",").Contains("," + _sid + ","))
                {
                    bool finish = false;
                    var transs = db.FlowTransition.Where(a => a.instance_id == id && a.wkey == _wkey).OrderBy(a => a.create).ToList();
                    // Entries with a negative state are left out of this loop; the one with state
                    // -1 is used as the creation entry below.
                    foreach (var item in transs.Where(a => a.state >= 0))
                    {
                        // The caller's own entries are labelled as the caller; otherwise the
                        // stored username is used, and the name is looked up only when that is
                        // empty.
                        string info = item.userid == _sid ? "我" : item.username;
                        if (string.IsNullOrEmpty(info))
                        {
                            info = app.Business.User.GetName(_wkey, item.userid);
                        }
                        if (!string.IsNullOrEmpty(item.from_name))
                        {
                            info += " (" + item.from_name + ")";
                        }
                        // States 1, 2 and 3 get their own labels. A state-0 transition with finish
                        // above 0 is the final approval, and any other is an ordinary pass.
                        string state = "已通过";
                        if (item.state == 1)
                        {
                            state = "已驳回";
                        }
                        else if (item.state == 2)
                        {
                            state = "已终止";
                        }
                        else if (item.state == 3)
                        {
                            state = "已撤销";
                        }
                        else if (item.finish > 0)
                        {
                            state = "审批通过";
                        }
                        datas.Add(new
                        {
                            item.id,
                            item.state,
                            item.userid,
                            item.remarks,
                            avatar = app.Business.User.GetAvatar(_wkey, item.userid),
                            create = DateTools.FormatUnix(item.create, "MM.dd HH:mm"),
                            info,
                            title = state
                        });
                        // A finishing transition ends the list, and setting finish suppresses the
                        // pending placeholder added below.
                        if (item.finish > 0)
                        {
                            finish = true;
                            break;
                        }
                    }
                    // Without a state -1 transition, the creation entry is built from the
                    // instance, with row.title as its title and a fixed remark. With one, the
                    // remark comes from the transition and the title is the fixed text. Both
                    // entries use row.create as their time.
                    var create = transs.Where(a => a.state == -1).FirstOrDefault();
                    if (create == null)
                    {
                        datas.Insert(0, new
                        {
                            id = "0",
                            state = 0,
                            userid = _sid,
                            remarks = "发起申请",
                            title = row.title,
                            avatar = app.Business.User.GetAvatar(_wkey, row.create_uid),
                            info = row.create_uid == _sid ? "我" : app.Business.User.GetName(_wkey, row.create_uid),
                            create = DateTools.FormatUnix(row.create, "MM.dd HH:mm")
                        });
                    }
                    else
                    {
                        datas.Insert(0, new
                        {
                            id = create.id,
                            state = 0,
                            userid = create.userid,
                            remarks = create.remarks,
                            title = "发起申请",
                            avatar = app.Business.User.GetAvatar(_wkey, create.userid),
                            info = create.userid == _sid ? "我" : app.Business.User.GetName(_wkey, create.userid),
                            create = DateTools.FormatUnix(row.create, "MM.dd HH:mm")
                        });
                    }
                    // Only unfinished instances get a trailing entry for whoever acts next: the
                    // first active user, or the creator when the list is empty. id "-1" and an
                    // empty create value mark this step as not yet done.
                    if (!finish && row.finish < 2)
                    {
                        var activity_uidlist = row.activity_uidlist.SplitBy();
                        string uid = activity_uidlist.Length > 0 ? activity_uidlist[0] : row.create_uid;
                        string name = uid == _sid ? "我" : app.Business.User.GetName(_wkey, uid);
                        FlowRuntime runtime = new FlowRuntime(row);
                        if (runtime.currentNode != null && !string.IsNullOrEmpty(runtime.currentNode.name))
                        {
                            name += " (" + runtime.currentNode.name + ")";
                        }
                        datas.Add(new
                        {
                            id = "-1",
                            state = 0,
                            userid = uid,
                            remarks = "",
                            title = name,
                            avatar = app.Business.User.GetAvatar(_wkey, uid),
                            info = "处理中",
                            create = ""
                        });
                    }
                }
                return Json(datas);
            }
            // Parses the raw request body as untyped JSON and passes it to SendToMessage together
            // with the caller and the cid query value. The client's result is returned unchanged;
            // without settings, a generic failure is returned.
            if (method == "sendto")
            {
                var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                if (setting != null)
                {
                    string cid = GetRequest("cid");
                    string body = GetPostString();
                    object data = JsonConvert.DeserializeObject(body);
                    ClientMessage client = new ClientMessage(setting.ding_appkey, setting.ding_secret);
                    var message = client.SendToMessage(data, _sid, cid);
                    return Json(message);
                }
                return Json(new
                {
                    success = false,
                    message = "操作失败，请尝试再次提交"
                });
            }
            return View();
        }
        /// <summary>
        /// The pager lists only instances with state 0, newest first, ten per page.
        /// </summary>
        public IActionResult flows()
        {
            if (method == "pager")
            {
                // tab 2 lists instances the caller created and tab 1 those the caller already
                // handled. Any other value, including a missing one, lists those waiting on the
                // caller.
                int tab = PostRequestInt("tab");
                Pager<object> pager = new Pager<object>
                {
                    page = PostRequestInt("page"),
                    size = 10
                };
                try
                {
                    var ps = db.FlowInstance.Where(a => a.wkey == _wkey && a.state == 0);
                    if (tab == 2)
                    {
                        ps = ps.Where(a => a.create_uid == _sid);
                    }
                    else if (tab == 1)
                    {
                        // The id must have a comma on both sides, so an id at the very start or
                        // end of previous_uidlist matches only if the stored text carries commas
                        // there as well.
                        ps = ps.Where(a => a.previous_uidlist.Contains("," + _sid + ","));
                    }
                    else
                    {
                        ps = ps.Where(a => a.finish < 2 && (a.activity_uidlist == _sid || a.activity_uidlist.StartsWith(_sid + ",")));
                    }
                    // total is counted before Skip and Take, so it covers every page; skip is
                    // taken from the Pager object.
                    pager.total = ps.Count();
                    foreach (var row in ps.OrderByDescending(a => a.create).Skip(pager.skip).Take(pager.size).ToList())
                    {
                        pager.rows.Add(new
                        {
                            row.id,
                            row.title,
                            row.finish,
                            desc = (string.IsNullOrEmpty(row.description) ? "" : row.description).SplitBy(new string[] { "\n" }),
                            avatar = app.Business.User.GetAvatar(row.wkey, row.create_uid),
                            trigger = Wlniao.Convert.ToTimeString(Wlniao.DateTools.Convert(row.trigger)),
                            status = row.GetStatus(),
                            color = row.GetColor()
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is reported through pager.message, together with whatever rows
                    // had already been collected.
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            return View();
        }
        /// <summary>
        /// Shows an Apply record and its attachments, and offers to upload attachments to the
        /// Dingtalk space and send them to the caller.
        /// </summary>
        public IActionResult apply()
        {
            if (method == "body")
            {
                string id = PostRequest("id");
                var row = string.IsNullOrEmpty(id) ? null : db.Apply.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new
                    {
                        success = false,
                        message = "您查看的记录无效"
                    });
                }
                var files = new List<object>();
                try
                {
                    // When no settings exist, a Setting holding only the request host is used, so
                    // the download links can still be built.
                    var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                    if (setting == null)
                    {
                        setting = new Setting
                        {
                            webhost = Request.Host.Host
                        };
                    }
                    // files holds a JSON array of objects with name and url keys. Malformed JSON
                    // or a missing key throws, and the empty catch then returns whatever files
                    // were collected so far.
                    var items = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(row.files);
                    foreach (var item in items)
                    {
                        // Download links go through the app's download route, with the title and
                        // path URL-encoded as query values.
                        string down = "/download?title=" + StringUtil.UrlEncode(item["name"]) + "&path=" + StringUtil.UrlEncode(item["url"]);
                        files.Add(new
                        {
                            path = item["url"],
                            name = item["name"],
                            download = down,
                            preview = setting.file_preview == 1 ? "https://view.officeapps.live.com/op/view.aspx?src=" + StringUtil.UrlEncode("http://" + setting.webhost + down) : ""
                        });
                    }
                }
                catch
                {
                }
                return Json(new
                {
                    files,
                    row.id,
                    row.title,
                    row.content,
                    row.duration,
                    row.department,
                    participant = StringUtil.Join((row.participantnames + "," + row.participantothers).SplitBy()),
                    create = DateTools.FormatUnix(row.create, "yyyy-MM-dd HH:mm:ss"),
                    success = true
                });
            }
            if (method == "send")
            {
                string key = PostRequest("key");
                // key must belong to a FileRecord that some Apply or Topic with the caller's _wkey
                // references. The files JSON is searched for "/" + key followed by a quote, which
                // is the key at the end of a quoted url.
                var file = string.IsNullOrEmpty(key) ? null : db.FileRecord.Where(a => a.key == key && (db.Apply.Any(p => p.wkey == _wkey && p.files.Contains("/" + key + "\"")) || db.Topic.Any(t => t.wkey == _wkey && t.files.Contains("/" + key + "\"")))).FirstOrDefault();
                // Sending needs a media_id, and that is only filled in by the upload branch, so a
                // file must be uploaded before it can be sent.
                if (file != null && !string.IsNullOrEmpty(file.media_id))
                {
                    var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                    if (setting != null)
                    {
                        ClientCspace client = new ClientCspace(setting.ding_appkey, setting.ding_secret);
                        // Sends the stored media to the caller under the app's agent id; on
                        // success the returned data is passed back to the client as space.
                        var message = client.AddToSingleChat(_sid, setting.ding_agentid, file.media_id, file.name);
                        if (message.success)
                        {
                            return Json(new
                            {
                                success = true,
                                message = "文件发送成功，请前往工作通知中查看",
                                space = message.data
                            });
                        }
                        return Json(new
                        {
                            success = false,
                            message = message.message
                        });
                    }
                }
                return Json(new
                {
                    success = false,
                    message = "操作失败，请尝试再次提交"
                });
            }
            // Uploads each file only once. A record that already has a media_id returns it without
            // calling the service; otherwise the local file under XStorage.UploadPath is uploaded
            // and the new id is saved for reuse.
            if (method == "upload")
            {
                string key = PostRequest("key");
                var file = string.IsNullOrEmpty(key) ? null : db.FileRecord.Where(a => a.key == key && (db.Apply.Any(p => p.wkey == _wkey && p.files.Contains("/" + key + "\"")) || db.Topic.Any(t => t.wkey == _wkey && t.files.Contains("/" + key + "\"")))).FirstOrDefault();
                if (file != null)
                {
                    if (string.IsNullOrEmpty(file.media_id))
                    {
                        var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                        if (setting != null)
                        {
                            Wlniao.Dingtalk.Models.FileItem item = new Wlniao.Dingtalk.Models.FileItem(PathTool.Map(XStorage.UploadPath, file.key), file.name);
                            ClientCspace client = new ClientCspace(setting.ding_appkey, setting.ding_secret);
                            var message = client.SingleUpload(setting.ding_agentid, item);
                            if (message.success)
                            {
                                file.media_id = message.data;
                                db.Update(file);
                                db.SaveChanges();
                                return Json(new
                                {
                                    success = true,
                                    media_id = message.data
                                });
                            }
                            return Json(new
                            {
                                success = false,
                                message = message.message
                            });
                        }
                    }
                    else
                    {
                        return Json(new
                        {
                            success = true,
                            media_id = file.media_id
                        });
                    }
                }
                // This is reached when the key is empty, unknown or not referenced, and also when
                // no settings exist for an upload.
                return Json(new
                {
                    success = false,
                    message = "操作失败，请尝试再次提交"
                });
            }
            return View();
        }
        /// <summary>
        /// Returns a meeting with its topics, each carrying its attachments built the same way as
        /// in apply.
        /// </summary>
        public IActionResult meet()
        {
            if (method == "body")
            {
                string id = PostRequest("id");
                var row = string.IsNullOrEmpty(id) ? null : db.Meeting.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new
                    {
                        success = false,
                        message = "您查看的记录无效"
                    });
                }
                var topics = new List<object>();
                foreach (var topic in db.Topic.Where(a => a.meeting == row.id && a.wkey == row.wkey).ToList())
                {
                    var files = new List<object>();
                    // Each topic has its own try block, so a bad files value only empties that
                    // topic's list and leaves the other topics intact.
                    try
                    {
                        var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                        if (setting == null)
                        {
                            setting = new Setting
                            {
                                webhost = Request.Host.Host
                            };
                        }
                        var items = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(topic.files);
                        foreach (var item in items)
                        {
                            string down = "/download?title=" + StringUtil.UrlEncode(item["name"]) + "&path=" + StringUtil.UrlEncode(item["url"]);
                            files.Add(new
                            {
                                path = item["url"],
                                name = item["name"],
                                download = down,
                                preview = setting.file_preview == 1 ? "https://view.officeapps.live.com/op/view.aspx?src=" + StringUtil.UrlEncode("http://" + setting.webhost + down) : ""
                            });
                        }
                    }
                    catch
                    {
                    }
                    // serial numbers the topics from 1 in query order, because topics.Count is
                    // read before each add.
                    topics.Add(new
                    {
                        files,
                        topic.id,
                        topic.title,
                        topic.content,
                        topic.duration,
                        topic.department,
                        participant = StringUtil.Join((topic.participantnames + "," + topic.participantothers).SplitBy()),
                        serial = topics.Count + 1
                    });
                }
                return Json(new
                {
                    success = true,
                    id = row.id,
                    title = row.title,
                    topics
                });
            }
            return View();
        }
    }
}
