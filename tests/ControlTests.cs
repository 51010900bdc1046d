/*
 * Drives the admin console through Browser, a cookie-holding HTTP client, and checks redirects,
 * JSON replies and pages for login, session expiry and forgery, clear and logout, and the settings
 * row for App.Wkey. The first test deletes that row more than once to make each login the first
 * one, then calls App.EnsureSetting at its end to put the row back for the tests that read
 * settings. The last test runs four readers of the cached app key for one second while the main
 * thread keeps clearing that cache.
 */
using System.Net;
using Models;
using Wlniao;
using Xunit;

/// <summary>The admin console: login, session, home, settings.</summary>
public class ControlTests
{
    [Fact]
    public void FirstLoginMakesTheSettingRowThenOpensHome()
    {
        // The session is made while the setting row still exists; after the row is deleted the
        // test expects this session to be sent to /logout, while a browser with no session goes to
        // /login.
        var old = new Browser().Session("super", DateTools.GetUnix() + 600);
        using (var db = new MyContext())
        {
            db.Setting.RemoveRange(db.Setting.Where(a => a.wkey == App.Wkey));
            db.SaveChanges();
        }
        Assert.Equal("/logout", old.Get("/").Headers.Location.ToString());
        var browser = new Browser();
        Assert.Equal("/login", browser.Get("/").Headers.Location.ToString());
        // Validation order is empty username, empty password, unknown user, wrong password, and
        // each refusal carries its text in the message field.
        Assert.Equal("用户名未填写，请填写", (string)browser.Call("/login", "login", new { username = "", password = "x" })["message"]);
        Assert.Equal("登录密码未填写，请填写", (string)browser.Call("/login", "login", new { username = "super", password = "" })["message"]);
        Assert.Equal("用户账号无效，请重新填写", (string)browser.Call("/login", "login", new { username = "admin", password = "x" })["message"]);
        // The plain text 111111 is refused, yet this attempt is expected to leave a row for super
        // whose password is Md5Encryptor32 of 111111 with argument 3.
        Assert.Equal("登录密码错误，请重新填写", (string)browser.Call("/login", "login", new { username = "super", password = "111111" })["message"]);
        using (var db = new MyContext())
        {
            var row = db.Setting.Single(a => a.wkey == App.Wkey);
            Assert.Equal(("super", Encryptor.Md5Encryptor32("111111", 3)), (row.manager, row.password));
        }
        // The client sends that hash itself as the password, and only then does the reply report
        // success.
        Assert.True((bool)browser.Call("/login", "login", new { username = "super", password = Encryptor.Md5Encryptor32("111111", 3) })["success"]);
        var home = browser.Text("/");
        Assert.Contains("XXX组织机构", home);
        Assert.Contains("您是本组织的管理员", home);
        using (var db = new MyContext())
        {
            // Deleting the row again checks where a fresh row takes its password from.
            db.Setting.RemoveRange(db.Setting.Where(a => a.wkey == App.Wkey));
            db.SaveChanges();
        }
        // With WLN_ADMIN_PASSWORD set, the row recreated by this attempt stores the hash of that
        // value, so the old default hash fails; clearing the variable afterwards leaves the stored
        // row as it is, as the successful login with the hash of chosen shows.
        Environment.SetEnvironmentVariable("WLN_ADMIN_PASSWORD", "chosen");
        Assert.Equal("登录密码错误，请重新填写", (string)browser.Call("/login", "login", new { username = "super", password = Encryptor.Md5Encryptor32("111111", 3) })["message"]);
        Environment.SetEnvironmentVariable("WLN_ADMIN_PASSWORD", null);
        Assert.True((bool)browser.Call("/login", "login", new { username = "super", password = Encryptor.Md5Encryptor32("chosen", 3) })["success"]);
        using (var db = new MyContext())
        {
            db.Setting.RemoveRange(db.Setting.Where(a => a.wkey == App.Wkey));
            db.SaveChanges();
        }
        // Puts the setting row back so later tests find their settings.
        App.EnsureSetting();
    }

    [Fact]
    public void ExpiredOrTamperedSessionGoesToLogin()
    {
        // Session takes a user and a Unix expiry in seconds: 60 seconds ahead gives 200, one
        // second in the past redirects to /login.
        Assert.Equal(HttpStatusCode.OK, new Browser().Session("super", DateTools.GetUnix() + 60).Get("/").StatusCode);
        Assert.Equal("/login", new Browser().Session("super", DateTools.GetUnix() - 1).Get("/").Headers.Location.ToString());
        var forged = new Browser();
        // The cookie holds user###expiry AES-encrypted with a key other than the app's, then
        // URL-escaped; the test expects it to be treated like no session at all.
        forged.Cookies.Add(App.Base, new Cookie("session", Uri.EscapeDataString(Encryptor.AesEncrypt("super###" + (DateTools.GetUnix() + 60), "another key", ""))));
        Assert.Equal("/login", forged.Get("/").Headers.Location.ToString());
    }

    [Fact]
    public void ClearAndLogoutEndTheSession()
    {
        var browser = Browser.Admin();
        // /clear answers sid: followed by the session user and ends the session, so the next home
        // request goes to login.
        Assert.Equal("sid:super", browser.Text("/clear"));
        Assert.Equal("/login", browser.Get("/").Headers.Location.ToString());
        browser = Browser.Admin();
        // /logout redirects to the relative location login, unlike the /login the home page uses.
        Assert.Equal("login", browser.Get("/logout").Headers.Location.ToString());
        Assert.Equal("/login", browser.Get("/").Headers.Location.ToString());
    }

    [Fact]
    public void SettingLoadsAndSavesForTheManagerOnly()
    {
        var browser = Browser.Admin();
        Assert.Contains("钉钉应用AppKey", browser.Text("/setting"));
        var form = new { organ = "", ding_corpid = "dingtestcorp", ding_agentid = "9001", ding_appkey = "testkey", ding_secret = "testsecret" };
        // Anonymous types support with, so each call below changes one field of the same form; an
        // empty organ is refused before anything is stored.
        Assert.Equal("组织机构名称未填写，请填写", (string)browser.Call("/setting", "save", form)["message"]);
        Assert.True((bool)browser.Call("/setting", "save", form with { organ = "新组织" })["success"]);
        var saved = browser.Call("/setting", "load");
        Assert.Equal(("新组织", "testkey"), ((string)saved["organ"], (string)saved["ding_appkey"]));
        // A save is expected to be visible at once through the business context's corp-name
        // lookup, not only through load.
        Assert.Equal("新组织", app.Business.Context.GetDingCorpName(App.Wkey));
        // A mobile user who is not the manager gets the no-permission page instead of the form.
        Assert.Contains("暂无权", Browser.Mobile("u3").Text("/setting"));
    }

    [Fact]
    public void SettingCacheAnswersWhileItIsCleared()
    {
        App.EnsureSetting();
        var end = DateTime.Now.AddSeconds(1);
        // Four tasks each collect every app key they read until the deadline, while the main
        // thread clears the cache entry for App.Wkey and for null in a loop.
        var readers = Enumerable.Range(0, 4).Select(_ => Task.Run(() =>
        {
            var keys = new List<string>();
            while (DateTime.Now < end) keys.Add(app.Business.Context.GetDingAppkey(App.Wkey));
            return keys;
        })).ToArray();
        while (DateTime.Now < end)
        {
            app.Business.Context.Clear(App.Wkey);
            app.Business.Context.Clear(null);
        }
        // Result waits for each reader; every key read during the clearing is expected to be
        // testkey, never empty or stale.
        Assert.All(readers.SelectMany(r => r.Result), key => Assert.Equal("testkey", key));
    }
}
