/*
 * Caches each tenant's settings row in a static dictionary keyed by wkey, with every entry
 * expiring one minute after it is loaded. Each getter returns one field from a fresh cached entry,
 * or calls UpdateSetting to query MyContext.Setting, store a new entry and read that field from
 * it. The getters return an empty string when no row exists. Clear drops one key or the whole
 * cache, so the next getter call reloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Wlniao;

namespace app.Business
{
    public class Context
    {
        /// <summary>
        /// Holds anonymous objects read through dynamic, so each getter's property name must match
        /// one assigned in UpdateSetting.
        /// </summary>
        private static readonly ConcurrentDictionary<string, dynamic> setting = new ConcurrentDictionary<string, dynamic>();

        /// <summary>
        /// 清除缓存的配置参数
        /// </summary>
        public static void Clear(string wkey)
        {
            // An empty or null wkey empties the dictionary, dropping every tenant's entry at once.
            if(string.IsNullOrEmpty(wkey))
            {
                setting.Clear();
            }
            else
            {
                if (setting.ContainsKey(wkey))
                {
                    setting.TryRemove(wkey, out _);
                }
            }
        }
        /// <summary>
        /// Reloads one tenant's row and stamps a new expiry one minute ahead. Returns the new entry,
        /// or null when the database has no row for wkey, and then leaves any older cached entry in place.
        /// </summary>
        private static dynamic UpdateSetting(string wkey)
        {
            // Locking the dictionary makes concurrent reloads run one after another, while the
            // TryGetValue reads in the getters do not take this lock.
            lock (setting)
            {
                using var db = new Models.MyContext();
                var row = db.Setting.Where(a => a.wkey == wkey).FirstOrDefault();
                if (row != null)
                {
                    // Example: a row loaded at 10:00:00 expires at 10:01:00, so a getter at
                    // 10:00:30 uses the cache and one at 10:01:05 queries again.
                    var entry = new { organ = row.organ, ding_corpid = row.ding_corpid, ding_appkey = row.ding_appkey, ding_secret = row.ding_secret, expire = DateTime.Now.AddMinutes(1) };
                    if (setting.ContainsKey(wkey))
                    {
                        setting[wkey] = entry;
                    }
                    else
                    {
                        setting.TryAdd(wkey, entry);
                    }
                    return entry;
                }
            }
            return null;
        }
        /// <summary>
        /// 获取钉钉企业Id
        /// </summary>
        public static string GetDingCorpId(string wkey)
        {
            // A null wkey makes TryGetValue throw ArgumentNullException, and an absent or expired
            // entry falls through to a reload.
            if (setting.TryGetValue(wkey, out var cached) && cached.expire > DateTime.Now)
            {
                return cached.ding_corpid; // 直接返回cache中的值
            }
            else
            {
                cached = UpdateSetting(wkey);
                if (cached != null)
                {
                    return cached.ding_corpid; // 直接返回cache中的值
                }
                // When the row is gone, an expired entry stays stored but is not used, so callers
                // get an empty string.
                return "";
            }
        }
        /// <summary>
        /// 获取钉钉企业名称
        /// </summary>
        public static string GetDingCorpName(string wkey)
        {
            // Uses the same read-or-reload steps as GetDingCorpId, returning organ.
            if (setting.TryGetValue(wkey, out var cached) && cached.expire > DateTime.Now)
            {
                return cached.organ; // 直接返回cache中的值
            }
            else
            {
                cached = UpdateSetting(wkey);
                if (cached != null)
                {
                    return cached.organ; // 直接返回cache中的值
                }
                return "";
            }
        }

        /// <summary>
        /// 获取钉钉AppKey
        /// </summary>
        public static string GetDingAppkey(string wkey)
        {
            if (setting.TryGetValue(wkey, out var cached) && cached.expire > DateTime.Now)
            {
                return cached.ding_appkey; // 直接返回cache中的值
            }
            else
            {
                cached = UpdateSetting(wkey);
                if (cached != null)
                {
                    return cached.ding_appkey; // 直接返回cache中的值
                }
                return "";
            }
        }

        /// <summary>
        /// 获取钉钉AppSecret
        /// </summary>
        public static string GetDingSecret(string wkey)
        {
            // Uses the same read-or-reload steps, returning the secret field.
            if (setting.TryGetValue(wkey, out var cached) && cached.expire > DateTime.Now)
            {
                return cached.ding_secret; // 直接返回cache中的值
            }
            else
            {
                cached = UpdateSetting(wkey);
                if (cached != null)
                {
                    return cached.ding_secret; // 直接返回cache中的值
                }
                return "";
            }
        }
    }
}
