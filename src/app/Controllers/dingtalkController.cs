/*
 * Serves DingTalk integration endpoints: a generated script that configures the DingTalk JSAPI
 * with a SHA1 signature, and JSON endpoints that read departments and members from the corporate
 * contact book. Credentials come either from the Setting row matching wkey.wkey or from
 * Business.Context for the same key. Member lists are read in pages of 100 until a short page
 * arrives. The contact endpoint builds a department tree from one flat recursive department list
 * and attaches members only to departments whose ids were requested.
 */
using Wlniao.KeyStore;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Models;
using Wlniao;
using Wlniao.Text;
using Wlniao.Dingtalk;
using Wlniao.Dingtalk.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using app.Business;

namespace app.Controllers
{
    public class dingtalkController : KeyStoreController
    {
        /// <summary>
        /// 钉钉通讯录 JSAPI 调用
        /// </summary>
        /// <returns></returns>
        [Route("dingtalk.js")]
        public IActionResult jsapi()
        {
            var corpid = "";
            var agentid = "";
            var signature = "";
            var nonceStr = StringUtil.CreateRndStrE(6);
            // Whole seconds since the Unix epoch; "F0" rounds the fractional part, so 1700000000.6
            // becomes "1700000001".
            var timeStamp = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds.ToString("F0");
            // Outside the DingTalk client no database or ticket call is made, and the script is
            // still emitted with empty corpId, agentId and signature.
            if (UserAgent.ToLower().Contains("dingtalk"))
            {
                using var db = new MyContext();
                var cfg = db.Setting.Where(a => a.wkey == wkey.wkey).FirstOrDefault();
                if (cfg != null)
                {
                    corpid = cfg.ding_corpid;
                    agentid = cfg.ding_agentid;
                    Client client = new Client(cfg.ding_appkey, cfg.ding_secret);
                    var ticket = client.GetTicket(false);
                    if (!string.IsNullOrEmpty(ticket))
                    {
                        var url = "";
                        // When no Referer header exists both branches leave url empty, because the
                        // header indexer returns an empty value.
                        if (Request.Headers.TryGetValue("Referer", out StringValues d))
                        {
                            url = d.ToString();
                        }
                        else
                        {
                            url = Request.Headers["Referer"].ToString();
                        }
                        // The signed string must use exactly the nonceStr and timeStamp written
                        // into wjs below, in the field order jsapi_ticket, noncestr, timestamp,
                        // url, and the hash is lowercased.
                        signature = Encryptor.GetSHA1("jsapi_ticket=" + ticket + "&noncestr=" + nonceStr + "&timestamp=" + timeStamp + "&url=" + url).ToLower();
                    }
                }
            }
            string js = "var wjs={type:0,corpId:'" + corpid + "',agentId:'" + agentid + "',timeStamp:'" + timeStamp + "',nonceStr:'" + nonceStr + "',signature:'" + signature + "',jsApiList: ['runtime.info','dd.biz.chat.pickConversation','biz.cspace.preview','biz.cspace.saveFile','biz.cspace.chooseSpaceDir']};try{dd.config(wjs);";
            js += "dd.error((err)=>{alert(JSON.stringify(err))});";
            js += "}catch(e){alert('catch: ' + JSON.stringify(e))};";
            // Newlines are stripped so the whole script is served as one line.
            return Content(js.Replace("\n", ""), "application/x-javascript", Encoding.UTF8);
        }

        /// <summary>
        /// 获取钉钉企业通讯录
        /// </summary>
        /// <returns></returns>
        [Route("dingtalk/contact")]
        public IActionResult contact()
        {
            var list = new List<object>();
            var dept = GetRequest("dept", "");
            var depts = GetRequest("depts", "");
            var appkey = Business.Context.GetDingAppkey(wkey.wkey);
            var secret = Business.Context.GetDingSecret(wkey.wkey);
            var client = new ClientContact(appkey, secret);
            // An empty dept requests the full tree; a dept of "1" matches neither branch, so the
            // result is an empty list reported as a failure.
            if (string.IsNullOrEmpty(dept))
            {
                //标识为树形结构
                var dapiRtk = client.DepartmentGet("1");                 //总部根节点为1
                if (dapiRtk.success)
                {
                    // The ids from depts select which departments get their members loaded;
                    // departments not listed still appear, but only with their sub-departments.
                    var ids = depts.SplitBy();
                    var deptList = client.DepartmentList(dapiRtk.data.id, true);
                    var userList = new List<object>();
                    // Root members are fetched only if the root id itself was requested.
                    if (ids.Contains(dapiRtk.data.id))
                    {
                        userList = JoinUserChildren(client, dapiRtk.data.id);
                    }
                    list = JoinDeptChildren(client, deptList.data, dapiRtk.data.id, ids);
                    // In tree mode the root wraps the department tree and the loaded root members
                    // are not used; otherwise a root node holding only its members is inserted
                    // ahead of the top-level departments.
                    if (method == "tree")
                    {
                        list = new List<object>{
                            new {
                                id = "1",
                                name = dapiRtk.data.name,
                                children = list
                            }
                        };
                    }
                    else
                    {
                        list.Insert(0, new
                        {
                            id = "1",
                            name = dapiRtk.data.name,
                            children = userList
                        });
                    }
                }
            }
            else if (dept != "1")
            {
                list = JoinUserChildren(client, dept);
            }
            // success is derived purely from the list size, so a configuration error and a
            // genuinely empty directory produce the same message.
            return Json(new
            {
                data = list,
                success = list.Count > 0,
                message = list.Count == 0 ? "钉钉未开通或配置无效，请管理人员检查配置是否正确" : ""
            });
        }

        /// <summary>
        /// 获取钉钉企业 部门
        /// </summary>
        /// <returns></returns>
        [Route("dingtalk/departments")]
        public IActionResult departments()
        {
            var list = new List<object>();
            var appkey = Business.Context.GetDingAppkey(wkey.wkey);
            var secret = Business.Context.GetDingSecret(wkey.wkey);
            var client = new ClientContact(appkey, secret);
            //获取部门list
            var apiRtk = client.DepartmentList("1", true);    //参数说明：1.部门id（1表示总部的顶层部门ID）2.是否需要递归查询所有子部门
            if (apiRtk.success && apiRtk.data != null)
            {
                // Chained OrderBy calls make the last key primary and, being stable, keep earlier
                // orderings for ties: departments named "其他" or "其它" move to the end, and the rest
                // stay ordered by parentid.
                foreach (Department item in apiRtk.data.OrderBy(a => a.parentid).OrderBy(a => a.name == "其它").OrderBy(a => a.name == "其他"))
                {
                    list.Add(new
                    {
                        id = item.id,
                        name = item.name,
                    });
                }
            }
            return Json(list);
        }

        /// <summary>
        /// 获取钉钉企业部门用户
        /// </summary>
        /// <returns></returns>
        [Route("dingtalk/departmentusers")]
        public IActionResult departmentusers()
        {
            var list = new List<object>();
            var dept = GetRequest("dept", "");
            var appkey = Business.Context.GetDingAppkey(wkey.wkey);
            var secret = Business.Context.GetDingSecret(wkey.wkey);
            var client = new ClientContact(appkey, secret);
            // The loop continues only while every page so far was full. For example, pages of 100
            // and then 37 give counts 100 and 137, and 137 < 200 stops the loop. A failed or empty
            // first page leaves the count at 0, below rqTime 100, so it also stops.
            while (list.Count % 100 == 0)
            {
                var rqTime = list.Count + 100;
                // The offset is the number of members already collected, and an empty dept falls
                // back to the root department "1".
                var rtk = client.GetDeptMemberListSimple(string.IsNullOrEmpty(dept) ? "1" : dept, 100, list.Count, "");
                if (rtk.success && rtk.data != null && rtk.data.Count > 0)
                {
                    foreach (var item in rtk.data)
                    {
                        list.Add(new
                        {
                            id = item.userid,
                            name = item.name,
                        });
                    }
                }
                if (list.Count < rqTime) break;

            }
            return Json(list);
        }

        #region internal methods
        /// <summary>
        /// Uses the same paging rule as departmentusers but returns leaf nodes with key, title and
        /// isLeaf, a different shape from the id/name/children department nodes.
        /// </summary>
        List<object> JoinUserChildren(ClientContact client, string deptId)
        {
            var list = new List<object>();
            // Members are appended in pages of 100 until a page comes back short.
            while (list.Count % 100 == 0)
            {
                var rqTime = list.Count + 100;
                var rtk = client.GetDeptMemberList(deptId, 100, list.Count, "");
                if (rtk.success && rtk.data != null && rtk.data.Count > 0)
                {
                    foreach (var item in rtk.data)
                    {
                        list.Add(new
                        {
                            key = "userid_" + item.userid,
                            title = item.name,
                            isLeaf = "leaf"
                        });
                    }
                }
                if (list.Count < rqTime) break;

            }
            return list;
        }
        /// <summary>
        /// Rebuilds the hierarchy from the flat list by taking entries whose parentid equals parent
        /// and recursing on each one's id; a null list yields an empty result.
        /// </summary>
        List<object> JoinDeptChildren(ClientContact client, List<Department> list, string parent, string[] ids)
        {
            var rtk = new List<object>();
            if (list != null)
            {
                foreach (var item in list.Where(a => a.parentid == parent))
                {
                    var children = JoinDeptChildren(client, list, item.id, ids);

                    // Both branches emit the same node shape; requested departments simply get
                    // their member leaves appended after their sub-department nodes.
                    if (ids.Contains(item.id))
                    {
                        children = children.Concat(JoinUserChildren(client, item.id)).ToList();
                        rtk.Add(new
                        {
                            id = item.id,
                            name = item.name,
                            children = children
                        });
                    }
                    else
                    {
                        rtk.Add(new
                        {
                            id = item.id,
                            name = item.name,
                            children = children
                        });
                    }
                }
            }
            return rtk;
        }
        #endregion
    }
}
