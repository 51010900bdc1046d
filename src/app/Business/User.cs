using System;
using System.Linq;
using Wlniao;
using Wlniao.Dingtalk;

namespace app.Business
{
    /// <summary>
    /// The chat platform's users as the pages show them: the account row's username and avatar, filled
    /// from the platform's directory with the tenant's app key and secret the first time they are asked.
    /// </summary>
    public class User
    {
        public static string GetName(string wkey, string uid) => Get(wkey, uid)?.username ?? "";

        public static string GetAvatar(string wkey, string uid) => Get(wkey, uid)?.avatar ?? "";

        static Models.Account Get(string wkey, string uid)
        {
            using var db = new Models.MyContext();
            var account = db.Account.Where(a => a.wkey == wkey && a.userid == uid).FirstOrDefault();
            if (string.IsNullOrEmpty(uid) || !string.IsNullOrEmpty(account?.username))
            {
                return account;
            }
            var user = new ClientContact(Context.GetDingAppkey(wkey), Context.GetDingSecret(wkey)).GetUser(uid);
            if (!user.success)
            {
                return account;
            }
            if (account == null)
            {
                account = new Models.Account { id = Guid.NewGuid().ToString(), wkey = wkey, userid = uid, create = DateTools.GetUnix() };
                db.Add(account);
            }
            account.username = user.data.name;
            account.avatar = user.data.avatar;
            db.SaveChanges();
            return account;
        }
    }
}
