using Microsoft.AspNetCore.Mvc.Filters;
using Wlniao;
using Wlniao.Dingtalk;
using Wlniao.KeyStore;

namespace app.Controllers
{
    /// <summary>
    /// Base of the pages that need a signed-in user: _wkey is the tenant, _sid the user of the session
    /// cookie that control.login writes. Without a valid one, a page given the chat platform's sign-in
    /// code signs that user in, login stays open and other pages go to /login.
    /// </summary>
    public class AuthController : KeyStoreController
    {
        protected string _wkey => wkey.wkey;
        protected string _sid = "";

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var session = Encryptor.AesDecrypt(Request.Cookies["session"] ?? "", "SESSION_KEY_PLACEHOLDER", "").Split("###");
            if (session.Length == 2 && Convert.ToLong(session[1]) > DateTools.GetUnix())
            {
                _sid = session[0];
            }
            else if (GetRequest("code") != "")
            {
                var signin = new ClientContact(Business.Context.GetDingAppkey(_wkey), Business.Context.GetDingSecret(_wkey)).GetUserId(GetRequest("code"));
                if (signin.success)
                {
                    _sid = signin.data;
                    Response.Cookies.Append("session", Encryptor.AesEncrypt(_sid + "###" + (DateTools.GetUnix() + 180 * 24 * 3600), "SESSION_KEY_PLACEHOLDER", ""));
                }
            }
            if (string.IsNullOrEmpty(_sid) && context.RouteData.Values["action"]?.ToString() != "login")
            {
                context.Result = Redirect("/login");
            }
        }
    }
}
