// Stand-in for Wlniao.KeyStore: the base controller and its request helpers. The key store service
// itself is not rebuilt: the tenant key comes from the WLN_WKEY setting.
using System.IO;
using Microsoft.AspNetCore.Mvc;

namespace Wlniao.KeyStore
{
    public class KeyStoreController : Controller
    {
        /// <summary>The tenant this program serves.</summary>
        public class KeyInfo
        {
            public string wkey { get; set; }
        }
        protected KeyInfo wkey = new KeyInfo { wkey = XCore.Setting("WLN_WKEY", "wemeet") };

        /// <summary>The sub-call of an action: the query's or form's "method".</summary>
        protected string method => GetRequest("method", PostRequest("method", ""));
        protected string UserAgent => Request.Headers.UserAgent.ToString();

        protected string GetRequest(string name, string fallback = "")
        {
            var value = Request.Query[name].ToString();
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
        protected int GetRequestInt(string name) => int.TryParse(GetRequest(name), out var v) ? v : 0;

        /// <summary>A form field, else the query's value of that name.</summary>
        protected string PostRequest(string name, string fallback = "")
        {
            var value = Request.HasFormContentType ? Request.Form[name].ToString() : "";
            return string.IsNullOrEmpty(value) ? GetRequest(name, fallback) : value;
        }
        protected int PostRequestInt(string name) => int.TryParse(PostRequest(name), out var v) ? v : 0;

        protected string GetPostString()
        {
            using var reader = new StreamReader(Request.Body);
            return reader.ReadToEndAsync().Result;
        }
        protected IActionResult ErrorMsg(string message) => Content("<!DOCTYPE html><meta charset=\"utf-8\"><p>" + System.Net.WebUtility.HtmlEncode(message) + "</p>", "text/html; charset=utf-8");
        protected IActionResult JsonStr(string json) => Content(json, "application/json; charset=utf-8");
    }
}
