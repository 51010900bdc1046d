/*
 * Serves the signed-in user's desktop pages. The task action has two modes. In pager mode it
 * returns one page of the user's own Apply records in the current workspace as JSON, filtered by
 * an optional date range and keyword. Otherwise it renders the view with preset date-range strings
 * for the month, quarter and year pickers. The download action streams a file from local storage,
 * and task builds its links to that action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Wlniao.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Models;
using app.Business;

namespace app.Controllers
{
    public class desktopController : AuthController
    {
        public IActionResult enter()
        {
            return View();
        }
        /// <summary>
        /// 代办任务第页
        /// </summary>
        /// <returns></returns>
        public IActionResult task()
        {
            // When method is "pager" the action answers with JSON; any other value renders the
            // task view.
            if (method == "pager")
            {
                using MyContext db = new MyContext();
                var ret = new Pager<object>();
                ret.page = GetRequestInt("page");
                ret.size = GetRequestInt("size");
                var key = GetRequest("key", "");
                // Request times arrive in milliseconds and are divided by 1000 to compare with
                // create, which is in Unix seconds; 1700000000000 becomes 1700000000.
                var start = Wlniao.Convert.ToLong(GetRequest("start", "")) / 1000;
                var end = Wlniao.Convert.ToLong(GetRequest("end", "")) / 1000;
                try
                {
                    // The base filter keeps only records of the current workspace that belong to
                    // the current user.
                    Expression<Func<Apply, bool>> where = a => a.wkey == _wkey && a.uid == _sid;
                    // A bound of zero or less adds no filter, so either end of the range can stay
                    // open.
                    if (start > 0)
                    {
                        where = where.And(a => a.create >= start);
                    }
                    // end is the start of the last chosen day, and adding 86399 seconds keeps the
                    // whole of that day in range.
                    if (end > 0)
                    {
                        where = where.And(a => a.create < end + 86399);
                    }
                    if (!string.IsNullOrEmpty(key))
                    {
                        where = where.And(a => a.title.Contains(key) || a.content.Contains(key));
                    }
                    // The total is counted with the same filter before paging, so it covers every
                    // match and not just this page.
                    ret.total = db.Apply.Count(where);
                    // Newest records come first, and skip comes from the Pager built from page and
                    // size.
                    var list = db.Apply.Where(where).OrderByDescending(a => a.create).Skip(ret.skip).Take(ret.size).ToList();
                    foreach (var item in list)
                    {
                        var files = new List<object>();
                        // If files is null or not valid JSON, the empty catch leaves the list
                        // empty. If an entry lacks name or url, the files added before it are kept
                        // and the rest are dropped.
                        try
                        {
                            var fs = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(item.files);
                            foreach (var f in fs)
                            {
                                // Each link points at the download action, with the display name
                                // and stored path URL-encoded.
                                files.Add(new
                                {
                                    name = f["name"],
                                    url = "/download?title=" + Wlniao.Text.StringUtil.UrlEncode(f["name"]) + "&path=" + Wlniao.Text.StringUtil.UrlEncode(f["url"]),
                                });
                            }
                        }
                        catch
                        {
                        }
                        ret.rows.Add(new
                        {
                            id = item.id,
                            flow = item.flow,
                            title = item.title,
                            content = item.content,
                            participant = item.participantnames,
                            count = item.participant.SplitBy().Length,
                            start = Business.User.GetName(item.wkey, item.uid),
                            create = Wlniao.DateTools.FormatUnix(item.create, "yyyy-MM-dd HH:mm:ss"),
                            files = files
                        });
                    }
                }
                catch (Exception ex)
                {
                    // On failure the message is set, and any rows already added stay in the
                    // response.
                    ret.message = ex.Message;
                }
                return JsonStr(JsonConvert.SerializeObject(ret));
            }
            else
            {
                var now = Wlniao.DateTools.GetNow();
                // month counts the months from January to the start of the current quarter: May
                // gives 5/3*3=3, which means April. For March the result 3 is reduced to 0 by the
                // next step, which means January.
                var month = now.Month / 3 * 3;
                if (now.Month % 3 == 0)
                {
                    month -= 3;
                }
                ViewBag.Today = now.ToString("yyyy-MM-dd");
                ViewBag.Yeserday = now.AddDays(-1).ToString("yyyy-MM-dd");
                ViewBag.MonthStart = now.ToString("yyyy-MM-01");
                // The month end is the first day of next month minus one day.
                ViewBag.MonthEnd = Wlniao.DateTools.ConvertToUtc(now.AddMonths(1).ToString("yyyy-MM-01 23:59:59")).AddDays(-1).ToString("yyyy-MM-dd");
                ViewBag.QuarterStart = new DateTime(now.Year, 1, 1, 0, 0, 0).AddMonths(month).ToString("yyyy-MM-01");
                ViewBag.QuarterEnd = new DateTime(now.Year, 1, 1, 0, 0, 0).AddMonths(month + 3).AddDays(-1).ToString("yyyy-MM-dd");
                ViewBag.YearStart = now.ToString("yyyy-01-01");
                ViewBag.YearEnd = now.ToString("yyyy-12-31");
                ViewBag.PrevYearStart = now.AddYears(-1).ToString("yyyy-01-01");
                ViewBag.PrevYearEnd = now.AddYears(-1).ToString("yyyy-12-31");
                ViewBag.PrevMonthStart = now.AddMonths(-1).ToString("yyyy-MM-01");
                ViewBag.PrevMonthEnd = Wlniao.DateTools.ConvertToUtc(now.ToString("yyyy-MM-01 23:59:59")).AddDays(-1).ToString("yyyy-MM-dd");
                // month-3 may be negative: in February it is -3, which gives October of the
                // previous year.
                ViewBag.PrevQuarterStart = new DateTime(now.Year, 1, 1, 0, 0, 0).AddMonths(month - 3).ToString("yyyy-MM-01");
                ViewBag.PrevQuarterEnd = new DateTime(now.Year, 1, 1, 0, 0, 0).AddMonths(month).AddDays(-1).ToString("yyyy-MM-dd");
                // The view's default range is the current month, as Unix times.
                ViewBag.UnixStart = Wlniao.DateTools.GetUnix(ViewBag.MonthStart);
                ViewBag.UnixEnd = Wlniao.DateTools.GetUnix(ViewBag.MonthEnd);
                return View();
            }
        }
        /// <summary>
        /// 下载存储的文件
        /// </summary>
        public IActionResult download()
        {
            var root = Wlniao.IO.PathTool.Map(Wlniao.XServer.XStorage.Local.Path);
            var path = Wlniao.IO.PathTool.Map(Wlniao.XServer.XStorage.Local.Path, GetRequest("path", ""));
            // The resolved path must start with the storage root plus a separator and must name an
            // existing file; otherwise the response is 404.
            if (!path.StartsWith(root + System.IO.Path.DirectorySeparatorChar) || !System.IO.File.Exists(path))
            {
                return NotFound();
            }
            // The download name is the title parameter, or the file's own name when no title is
            // given.
            return PhysicalFile(path, "application/octet-stream", GetRequest("title", System.IO.Path.GetFileName(path)));
        }
    }
}
