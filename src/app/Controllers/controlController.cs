/*
 * Serves the admin console: login, logout, organisation and DingTalk settings, and the list,
 * storage and loading of flow designs, every query filtered by the current _wkey. Login checks the
 * posted credentials against the single Setting row for the key, creating that row on the first
 * attempt, and then issues an AES-encrypted "session" cookie. The settings page and index compare
 * _sid with the row's manager and binduserid to grant super rights. Each action picks its branch
 * from the method value, and falls through to the view when no branch matches.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.Data;
using Wlniao.Dingtalk;
using Wlniao.Dingtalk.Models;
using Wlniao.Flow;
using Wlniao.Flow.Models;


namespace app.Controllers
{
    /// <summary>
    /// Every action goes through AuthController, which supplies _wkey, _sid, method and the request
    /// helpers used here.
    /// </summary>
    public class controlController : AuthController
    {
        [Route("")]
        public IActionResult index()
        {
            using Models.MyContext db = new Models.MyContext();
            // A missing Setting row means the key has no configuration yet, so the user is sent to
            // logout, which clears the cookies and redirects to login.
            var info = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
            if (info == null)
            {
                return Redirect("/logout");
            }

            ViewBag.OrganName = info.organ;
            // Super rights go to either the manager account or the DingTalk user bound to it,
            // matching the owner check in setting().
            ViewBag.IsSuper = (_sid == info.manager || _sid == info.binduserid);
            return View();
        }

        [Route("login")]
        public IActionResult login()
        {
            // The same route serves the page itself, password login ("login") and QR-token login
            // ("qrtoken").
            if (method == "login")
            {
                var username = PostRequest("username", "");
                var password = PostRequest("password", "");
                if (string.IsNullOrEmpty(username))
                {
                    return Json(new { message = "用户名未填写，请填写" });
                }
                if (string.IsNullOrEmpty(password))
                {
                    return Json(new { message = "登录密码未填写，请填写" });
                }
                using var db = new Models.MyContext();
                var setting = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
                // The first login attempt for a key seeds the Setting row. The stored password is
                // an MD5 of WLN_ADMIN_PASSWORD, or of a fixed default when that variable is unset,
                // and the check below compares it directly with the posted value.
                if (setting == null)
                {
                    setting = new Models.Setting()
                    {
                        wkey = wkey.wkey,
                        organ = "XXX组织机构",
                        manager = "super",
                        password = Encryptor.Md5Encryptor32(Environment.GetEnvironmentVariable("WLN_ADMIN_PASSWORD") ?? "111111", 3),
                        create = DateTools.GetUnix()
                    };
                    db.Add(setting);
                    db.SaveChanges();
                }
                //验证登录账号
                if (setting.manager != username)
                {
                    return Json(new { message = "用户账号无效，请重新填写" });
                }
                if (setting.password != password)
                {
                    return Json(new { message = "登录密码错误，请重新填写" });
                }
                // The previous lastlogin is shifted into prevlogin before it is overwritten, so
                // both the prior and the current login time are kept.
                setting.prevlogin = setting.lastlogin;
                setting.lastlogin = DateTools.GetUnix();
                db.Update(setting);
                db.SaveChanges();
                // The cookie holds "id###expiry", encrypted. The id is binduserid when one is set,
                // otherwise the manager name. Expiry is now plus 180*24*3600 = 15,552,000 seconds,
                // which is 180 days.
                Response.Cookies.Append("session", Encryptor.AesEncrypt((string.IsNullOrEmpty(setting.binduserid) ? setting.manager : setting.binduserid) + "###" + (DateTools.GetUnix() + 180 * 24 * 3600), "SESSION_KEY_PLACEHOLDER", ""));
                return Json(new { success = true, message = "管理登录成功，正在跳转" });
            }
            else if (method == "qrtoken")
            {
                using Models.MyContext db = new Models.MyContext();
                var code = PostRequest("code", "");
                // An empty code skips the query entirely, so a blank token can never match an
                // account whose qrtoken is empty.
                var user = string.IsNullOrEmpty(code) ? null : db.Account.Where(a => a.qrtoken == code && a.wkey == _wkey).FirstOrDefault();
                if (user == null || string.IsNullOrEmpty(user.userid))
                {
                    return Json(new { success = false });
                }
                // It uses the same cookie format and 180-day expiry as password login, carrying
                // the account's userid.
                Response.Cookies.Append("session", Encryptor.AesEncrypt(user.userid + "###" + (DateTools.GetUnix() + 180 * 24 * 3600), "SESSION_KEY_PLACEHOLDER", ""));
                return Json(new { success = true });
            }
            ViewBag.WeCode = _wkey;
            return View();
        }

        [Route("clear")]
        public IActionResult clear()
        {
            Response.Cookies.Delete("session");
            // Deleting a cookie only changes the response, so the echoed sid is still the one this
            // request was authenticated with.
            return Content("sid:" + _sid);
        }

        [Route("logout")]
        public IActionResult logout()
        {
            Response.Cookies.Delete("ihost");
            Response.Cookies.Delete("session");
            Response.Cookies.Delete("console");
            return Redirect("login");
        }

        [Route("setting")]
        public IActionResult setting()
        {
            using Models.MyContext db = new Models.MyContext();
            var info = db.Setting.Where(a => a.wkey == _wkey).FirstOrDefault();
            // Only the manager or the bound user may load, save or check settings. A missing row
            // is refused as well.
            if (info == null || (info.manager != _sid && _sid != info.binduserid))
            {
                return ErrorMsg("Sorry，您暂无权执行此操作!");
            }
            if (method == "load")
            {
                return Json(new
                {
                    organ = info.organ,
                    ding_corpid = info.ding_corpid,
                    ding_agentid = info.ding_agentid,
                    ding_appkey = info.ding_appkey,
                    ding_secret = info.ding_secret,
                    success = true
                });
            }
            else if (method == "save")
            {
                info.organ = PostRequest("organ", "");
                info.ding_corpid = PostRequest("ding_corpid", "");
                info.ding_agentid = PostRequest("ding_agentid", "");
                info.ding_appkey = PostRequest("ding_appkey", "");
                info.ding_secret = PostRequest("ding_secret", "");
                // webhost is filled when empty, and is otherwise replaced only when the request
                // arrives on a real host name. Opening the console through localhost or a bare IP
                // therefore keeps a stored domain.
                if (string.IsNullOrEmpty(info.webhost) || (Request.Host.Host != "localhost" && !Wlniao.Text.StringUtil.IsIP(Request.Host.Host)))
                {
                    info.webhost = Request.Host.Host;
                }
                // The fields are already assigned at this point, but returning here skips Update
                // and SaveChanges, so nothing is written.
                if (string.IsNullOrEmpty(info.organ))
                {
                    return Json(new { message = "组织机构名称未填写，请填写" });
                }
                db.Update(info);
                if (db.SaveChanges() > 0)
                {
                    // The Business context for the key is cleared only after a write succeeds, so
                    // the new values are only picked up once they are stored.
                    app.Business.Context.Clear(wkey.wkey);
                    return Json(new { success = true, message = "保存成功，新配置已生效" });
                }
                return Json(new { message = "保存失败，请尝试重新提交" });
            }
            else if (method == "check")
            {
                // check validates the posted values without storing them. The entity is never
                // touched here.
                var corpid = PostRequest("ding_corpid", "");
                var agentid = PostRequest("ding_agentid", "");
                var appkey = PostRequest("ding_appkey", "");
                var secret = PostRequest("ding_secret", "");
                if (string.IsNullOrEmpty(corpid))
                {
                    return Json(new { message = "钉钉企业CorpId未填写，请填写" });
                }
                if (string.IsNullOrEmpty(agentid))
                {
                    return Json(new { message = "钉钉应用AgentId未填写，请填写" });
                }
                if (string.IsNullOrEmpty(appkey))
                {
                    return Json(new { message = "钉钉应用AppKey未填写，请填写" });
                }
                if (string.IsNullOrEmpty(secret))
                {
                    return Json(new { message = "钉钉应用Secret未填写，请填写" });
                }
                try
                {
                    var client = new ClientContact(appkey, secret);
                    // The true argument is passed on every check. An empty token means the key and
                    // secret were refused. Status 40089 gets its own message, and any other status
                    // is shown as the client reports it.
                    var token = client.GetToken(true);
                    if (string.IsNullOrEmpty(token))
                    {
                        if (client.StatusCode() == 40089)
                        {
                            return Json(new { message = "您填写的AppKey或AppSecret无效，请检查输入是否正确" });
                        }
                        return Json(new { message = "应用配置无效，错误提示：" + client.StatusInfo() });
                    }
                    // Reading department "1" proves both the token and the contacts permission
                    // work. On success the department name is returned as data, and code 60011 is
                    // shown as a missing-permission message.
                    var department = client.DepartmentGet("1");
                    if (department.success)
                    {
                        return Json(new { success = true, message = "验证通过，将在保存配置后生效", data = department.data.name });
                    }
                    if (department.code == "60011")
                    {
                        return Json(new { message = "应用缺少权限，请为当前应用开通“企业通讯录”下所有权限" });
                    }
                    return Json(new { message = department.message });
                }
                catch (Exception ex)
                {
                    return Json(new { message = "异常返回：" + ex.Message });
                }
            }
            // The view is given this server's IP as reported by OpenApi.Tool.
            ViewBag.ServerIP = Wlniao.OpenApi.Tool.GetIP();
            return View();
        }

        [Route("flow_scheme")]
        public IActionResult flow_scheme()
        {
            if (method == "pager")
            {
                using Models.MyContext db = new Models.MyContext();
                // page and size come straight from the query string. The Pager supplies skip,
                // which is used below together with size.
                Pager<dynamic> ret = new Pager<dynamic>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("size")
                };
                var key = GetRequest("key", "");
                try
                {
                    var queryable = db.FlowScheme.Where(a => a.wkey == _wkey);
                    if (!string.IsNullOrEmpty(key))
                    {
                        // The keyword matches either the title or the stored JSON content of a
                        // scheme.
                        queryable = queryable.Where(a => a.title.Contains(key) || a.content.Contains(key));
                    }
                    // total is counted before paging, so it covers every match rather than just
                    // the current page.
                    ret.total = queryable.Count();
                    var array = queryable.OrderByDescending(a => a.create).Skip(ret.skip).Take(ret.size).ToList();
                    foreach (var item in array)
                    {
                        ret.rows.Add(new
                        {
                            id = item.id,
                            type = item.type,
                            code = item.code,
                            title = item.title,
                            update = DateTools.FormatUnix(item.update, "yyyy-MM-dd HH:mm:ss")
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A query failure still returns the pager, with the exception message and
                    // whatever rows were added before the failure.
                    ret.message = ex.Message;
                }
                return Json(ret);
            }
            else if (method == "del")
            {
                var id = PostRequest("id", "");
                using Models.MyContext db = new Models.MyContext();
                // Restricting the lookup by wkey stops an id from another key being deleted.
                var item = db.FlowScheme.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (item == null)
                {
                    return Json(new { message = "要删除的流程无效，请重新选择" });
                }
                db.Remove(item);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { message = "操作成功，所选流程已删除", success = true });
                }
                return Json(new { message = "操作失败，请尝试重新提交" });
            }
            return View();
        }

        [Route("flow_design")]
        public IActionResult flow_design()
        {
            if (method == "save")
            {
                using Models.MyContext db = new Models.MyContext();
                // The raw body is both parsed and stored verbatim as the content column, so a
                // later load returns exactly what the designer posted.
                var post = GetPostString();
                if (string.IsNullOrEmpty(post))
                {
                    return Json(new { message = "流程图获取失败，请尝试重新提交" });
                }
                var scheme = Newtonsoft.Json.JsonConvert.DeserializeObject<Wlniao.Flow.FlowScheme>(post);
                if (scheme == null || scheme.nodes == null || scheme.lines == null)
                {
                    return Json(new { message = "流程图数据格式无效" });
                }
                if (string.IsNullOrEmpty(scheme.title))
                {
                    return Json(new { message = "未设置流程名称,请先设置" });
                }
                // When Check fails, its result is returned unchanged and nothing is saved.
                var ret = scheme.Check();
                if (ret.success)
                {
                    Wlniao.Flow.Models.FlowScheme row = null;
                    // An id must name an existing row for this key. Without an id, a non-empty
                    // code turns the save into an upsert by code. With neither, a new row is
                    // created.
                    if (!string.IsNullOrEmpty(scheme.id))
                    {
                        //按 id 查询记录
                        row = db.FlowScheme.Where(a => a.id == scheme.id && a.wkey == _wkey).FirstOrDefault();
                        if (row == null)
                        {
                            return Json(new { message = "您正在编辑的流程设计无效" });
                        }
                    }
                    else if (!string.IsNullOrEmpty(scheme.code))
                    {
                        //按 code 查询是否已存在
                        row = db.FlowScheme.Where(a => a.code == scheme.code && a.wkey == _wkey).FirstOrDefault();
                    }
                    if (row == null)
                    {
                        //记录不存在，新建记录
                        row = new Wlniao.Flow.Models.FlowScheme()
                        {
                            wkey = _wkey,
                            create = DateTools.GetUnix()
                        };
                    }
                    row.code = scheme.code;
                    row.title = scheme.title;
                    row.content = post;
                    row.update = DateTools.GetUnix();
                    // Only a newly built row lacks an id. It gets a fresh GUID and is added, while
                    // rows that were found are updated.
                    if (string.IsNullOrEmpty(row.id))
                    {
                        row.id = Guid.NewGuid().ToString();
                        db.Add(row);
                    }
                    else
                    {
                        db.Update(row);
                    }
                    if (db.SaveChanges() > 0)
                    {
                        ret.success = true;
                        ret.message = "操作成功，流程设计已保存";
                        // The row id is returned, so the designer can send it on the next save and
                        // update this row instead of creating another.
                        ret.data = row.id;
                    }
                    else
                    {
                        ret.message = "保存失败，请尝试重新提交";
                    }
                }
                return Json(ret);
            }
            else if (method == "get")
            {
                //准备加载流程设计
                var id = GetRequest("id", "");
                var code = GetRequest("code", "");
                using Models.MyContext db = new Models.MyContext();
                if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(code))
                {
                    return Json(new { message = "请指定id或code" });
                }
                // At least one of id or code is required, and the lookup is always scoped to the
                // current key.
                var itemQueryable = db.FlowScheme.Where(a => a.wkey == _wkey);
                if (string.IsNullOrEmpty(code))
                {
                    //仅指定了ID
                    itemQueryable = itemQueryable.Where(a => a.id == id);
                }
                else if (string.IsNullOrEmpty(id))
                {
                    //仅指定了Code
                    itemQueryable = itemQueryable.Where(a => a.code == code);
                }
                else
                {
                    //两个同时存在，优先匹配code
                    itemQueryable = itemQueryable.Where(a => a.code == code || (a.id == id && string.IsNullOrEmpty(a.code)));
                }
                // Several rows can match when both values are given, for example one with code "x"
                // and another with the given id and no code. Ordering by update returns the most
                // recently saved of them.
                var item = itemQueryable.OrderByDescending(a => a.update).FirstOrDefault();
                if (item == null)
                {
                    return Json(new { message = "流程图无效，请重新加载" });
                }
                return Json(new { id = item.id, title = item.title, content = item.content, message = "操作成功，流程图载入完成", success = true });
            }
            // Any other method renders the designer view.
            return View();
        }
    }
}
