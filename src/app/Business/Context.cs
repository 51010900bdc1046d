using System;
using System.Collections.Generic;
using System.Linq;
using Wlniao;

namespace app.Business
{
    /// <summary>
    /// In-memory per-tenant cache of organisation settings; each entry carries its own expiry
    /// rather than relying on a shared timer.
    /// </summary>
    public class Context
    {
        private static Dictionary<string, dynamic> setting = new Dictionary<string, dynamic>();

        /// <summary>
        /// 清除缓存的配置参数
        /// </summary>
        public static void Clear(string wkey)
        {
            // An empty or null wkey swaps in a fresh dictionary, dropping every tenant's entry at
            // once.
            if(string.IsNullOrEmpty(wkey))
            {
                setting = new Dictionary<string, dynamic>();
            }
            else
            {
                if (setting.ContainsKey(wkey))
                {
                    setting.Remove(wkey);
                }
            }
        }
        /// <summary>
        /// Reloads one tenant's row and stamps a new expiry one minute ahead. Returns false when
        /// the database has no row for wkey, and then leaves any older cached entry in place.
        /// </summary>
        private static bool UpdateSetting(string wkey)
        {
            lock (setting)
            {
                var s = new Models.MyContext().Setting.Where(a => a.wkey == wkey).FirstOrDefault();
                if (s != null)
                {
                    // The anonymous object is stored as dynamic, so the getters read organ,
                    // ding_corpid, ding_appkey, ding_secret and expire by name.
                    var sdb = new { organ = s.organ, ding_corpid = s.ding_corpid, ding_appkey = s.ding_appkey, ding_secret = s.ding_secret, expire = DateTime.Now.AddMinutes(1) };
                    if (setting.ContainsKey(wkey))
                    {
                        setting[wkey] = sdb;
                    }
                    else
                    {
                        setting.TryAdd(wkey, sdb);
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 获取钉钉企业Id
        /// </summary>
        public static string GetDingCorpId(string wkey)
        {
            // A hit needs both a present key and an unexpired stamp; otherwise the row is read
            // again from the database on every call.
            if (setting.ContainsKey(wkey) && setting[wkey].expire > DateTime.Now)
            {
                return setting[wkey].ding_corpid; // 直接返回cache中的值
            }
            else
            {
                // When no row exists, nothing is cached, so each later call for that wkey queries
                // the database again.
                if (UpdateSetting(wkey))
                {
                    return setting[wkey].ding_corpid; // 直接返回cache中的值
                }
                // An empty string here means no settings row exists for wkey.
                return "";
            }
        }
        /// <summary>
        /// 获取钉钉企业名称
        /// </summary>
        public static string GetDingCorpName(string wkey)
        {
            if (setting.ContainsKey(wkey) && setting[wkey].expire > DateTime.Now)
            {
                return setting[wkey].organ; // 直接返回cache中的值
            }
            else
            {
                if (UpdateSetting(wkey))
                {
                    return setting[wkey].organ; // 直接返回cache中的值
                }
                return "";
            }
        }

        /// <summary>
        /// 获取钉钉AppKey
        /// </summary>
        public static string GetDingAppkey(string wkey)
        {
            if (setting.ContainsKey(wkey) && setting[wkey].expire > DateTime.Now)
            {
                return setting[wkey].ding_appkey; // 直接返回cache中的值
            }
            else
            {
                if (UpdateSetting(wkey))
                {
                    return setting[wkey].ding_appkey; // 直接返回cache中的值
                }
                return "";
            }
        }

        /// <summary>
        /// 获取钉钉AppSecret
        /// </summary>
        public static string GetDingSecret(string wkey)
        {
            if (setting.ContainsKey(wkey) && setting[wkey].expire > DateTime.Now)
            {
                return setting[wkey].ding_secret; // 直接返回cache中的值
            }
            else
            {
                if (UpdateSetting(wkey))
                {
                    return setting[wkey].ding_secret; // 直接返回cache中的值
                }
                return "";
            }
        }
    }
}
