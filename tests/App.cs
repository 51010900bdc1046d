/*
 * Starts the web program once for the whole test run and gives tests a browser to drive it. Start
 * picks a free port, recreates the test MySQL database, writes a directory file for the chat
 * platform and passes all of it to the program as environment variables. It then runs Program.Main
 * in the background and waits until the database is migrated and /login answers. Browser keeps
 * cookies between requests so that a sign-in carries over to later calls. Tests run one at a time
 * because they share this one program and database.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Models;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Wlniao;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program started once by its own Program.Main on a fresh test database, with a directory file of
/// the tests' own, and helpers that act as a browser against it.
/// </summary>
public static class App
{
    /// <summary>
    /// Set as WLN_WKEY, so the program's KeyStoreController serves this tenant, and EnsureSetting
    /// finds its setting row by the same key.
    /// </summary>
    public const string Wkey = "test";
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "wemeet-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Outbox = Path.Combine(Folder, "outbox");
    public static readonly string Storage = Path.Combine(Folder, "storage");
    /// <summary>
    /// Static fields initialize in textual order, so Folder, Outbox and Storage are already set
    /// when Start runs; moving Base above them would leave them null inside Start.
    /// </summary>
    public static readonly Uri Base = Start();

    /// <summary>With a static constructor the fields above, the program's start included, come before any member of App.</summary>
    static App() { }

    static Uri Start()
    {
        // Port 0 makes the system choose a free port, and the listener is stopped at once so that
        // the program can bind that port.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = new Uri("http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port);
        port.Stop();
        var conn = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TEST_CONNSTR") ?? "Server=localhost;User=wemeet;Password=wemeet;Database=wemeet_test");
        var database = conn.Database;
        // The database name is cleared so the connection opens at server level, because the
        // database it names is about to be dropped and created again.
        conn.Database = "";
        using (var server = new MySqlConnection(conn.ConnectionString))
        {
            server.Open();
            new MySqlCommand("DROP DATABASE IF EXISTS `" + database + "`; CREATE DATABASE `" + database + "` CHARACTER SET utf8mb4", server).ExecuteNonQuery();
        }
        // The name is put back so that WLN_CONNSTR_MYSQL points the program at the new, empty test
        // database.
        conn.Database = database;
        Directory.CreateDirectory(Path.Combine(Storage, "upload"));
        File.WriteAllText(Path.Combine(Folder, "dingtalk.json"), JsonConvert.SerializeObject(Corp()));
        // These must be set before Program.Main starts; XCore.Setting reads the environment on
        // each call, and WLN_LISTEN_PORT becomes the port the program listens on.
        foreach (var (name, value) in new[] { ("WLN_LISTEN_PORT", url.Port.ToString()), ("WLN_CONNSTR_MYSQL", conn.ConnectionString), ("WLN_WKEY", Wkey),
            ("DINGTALK_DATA", Path.Combine(Folder, "dingtalk.json")), ("DINGTALK_OUTBOX", Outbox), ("WLN_STORAGE_PATH", Storage), ("WLN_UPLOAD_PATH", Path.Combine(Storage, "upload")) })
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        Task.Run(() => Program.Main(new string[0]));
        // The check waits for exactly 8 applied migrations and a successful /login, so it times
        // out after 60 seconds if the program's migration count changes.
        Until(() =>
        {
            using var db = new MyContext();
            return db.Database.GetAppliedMigrations().Count() == 8 && new HttpClient().GetAsync(new Uri(url, "/login")).Result.IsSuccessStatusCode;
        }, 60);
        // Runs only after the migrations, because the Setting table must already exist.
        EnsureSetting();
        return url;
    }

    /// <summary>One corp: a tree of departments, four named users, 150 members in 6 and exactly 100 in 7.</summary>
    static object Corp()
    {
        // Each user's sign-in code is "code-" plus the id, which is what Browser.Mobile sends.
        object user(string id, string name, params string[] depts) => new { userid = id, name, avatar = "/avatar/" + id + ".png", departments = depts, code = "code-" + id };
        var users = new List<object> { user("u1", "张一", "1", "2"), user("u2", "钱二", "2"), user("u3", "孙三", "5"), user("u4", "李四", "3") };
        users.AddRange(Enumerable.Range(1, 150).Select(i => user("big" + i, "成员" + i, "6")));
        users.AddRange(Enumerable.Range(1, 100).Select(i => user("hundred" + i, "百" + i, "7")));
        object dept(string id, string name, string parent) => new { id, name, parentid = parent };
        return new
        {
            corpid = "dingtestcorp", appkey = "testkey", secret = "testsecret", agentid = "9001", users,
            departments = new[] { dept("1", "测试公司", ""), dept("2", "办公室", "1"), dept("3", "其他", "1"), dept("4", "其它", "1"), dept("5", "一组", "2"), dept("6", "大部门", "1"), dept("7", "整百", "1") }
        };
    }

    /// <summary>The tenant's row as a manager who saved the test corp's app would leave it.</summary>
    public static void EnsureSetting()
    {
        using var db = new MyContext();
        if (!db.Setting.Any(a => a.wkey == Wkey))
        {
            // The password is "111111" hashed three times, each round taking MD5 of the previous
            // lowercase hex; Browser.Admin posts this same hash.
            db.Add(new Setting { wkey = Wkey, organ = "测试组织", manager = "super", password = Encryptor.Md5Encryptor32("111111", 3), webhost = "localhost",
                ding_corpid = "dingtestcorp", ding_agentid = "9001", ding_appkey = "testkey", ding_secret = "testsecret" });
            db.SaveChanges();
        }
        app.Business.Context.Clear(Wkey);
    }

    public static T Add<T>(T row)
    {
        using var db = new MyContext();
        db.Add(row);
        db.SaveChanges();
        return row;
    }

    /// <summary>
    /// Checks done first, then every 300 ms; an exception from done counts as not yet, and running
    /// out of time fails the test.
    /// </summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(300))
        {
            try { if (done()) return; } catch (Exception) { }
        }
        Assert.Fail("timed out");
    }

    /// <summary>The outbox records of one kind that mention text.</summary>
    public static List<JObject> Sent(string kind, string text) =>
        System.IO.Directory.Exists(Outbox) ? System.IO.Directory.GetFiles(Outbox, "*-" + kind + "-*.json").Select(File.ReadAllText).Where(a => a.Contains(text)).Select(JObject.Parse).ToList() : new List<JObject>();

    public static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 8);
}

/// <summary>A browser: keeps cookies, does not follow redirects.</summary>
public class Browser
{
    public readonly CookieContainer Cookies = new CookieContainer();
    readonly HttpClient http;

    public Browser(string userAgent = "Mozilla/5.0")
    {
        // Redirects are not followed, so a test sees AuthController's redirect to /login as a 302
        // with a Location header.
        http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = App.Base };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>Signed in as the manager through the login page's own call.</summary>
    public static Browser Admin()
    {
        var browser = new Browser();
        Assert.True((bool)browser.Call("/login", "login", new { username = "super", password = Encryptor.Md5Encryptor32("111111", 3) })["success"]);
        return browser;
    }

    /// <summary>Signed in on mobile with the chat platform's sign-in code.</summary>
    public static Browser Mobile(string uid)
    {
        var browser = new Browser("Mozilla/5.0 DingTalk/7.0");
        // With no session cookie, AuthController exchanges the code for a user id and appends the
        // session cookie, which Cookies then keeps.
        Assert.Equal(HttpStatusCode.OK, browser.Get("/mobile/flows?code=code-" + uid).StatusCode);
        return browser;
    }

    /// <summary>A session cookie as login writes it, for uid until expiry.</summary>
    public Browser Session(string uid, long expiry)
    {
        // Builds the same AES text that AuthController writes, "uid###expiry"; AuthController only
        // accepts it while expiry is later than the current Unix time. The base64 text can hold
        // '+', '/' and '=', so it is escaped.
        Cookies.Add(App.Base, new Cookie("session", Uri.EscapeDataString(Encryptor.AesEncrypt(uid + "###" + expiry, "SESSION_KEY_PLACEHOLDER", ""))));
        return this;
    }

    public HttpResponseMessage Get(string path, string referer = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (referer != null) request.Headers.Referrer = new Uri(referer);
        return http.SendAsync(request).Result;
    }

    /// <summary>
    /// Entities are decoded so that tests can search for plain text, including the Chinese names.
    /// </summary>
    public string Text(string path, string referer = null) => WebUtility.HtmlDecode(Get(path, referer).Content.ReadAsStringAsync().Result);

    /// <summary>Posts the fields to an action's method and answers its JSON.</summary>
    public JToken Call(string path, string method, object form = null, string query = "")
    {
        // Each public property of the anonymous object becomes a form field, a null value is sent
        // as empty, and a null form sends no fields.
        var fields = (form ?? new { }).GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(form)?.ToString() ?? "");
        // method goes in the query, where KeyStoreController looks first; query is appended as it
        // stands, so it must begin with "&". Call("/flow?id=1", "list") posts to
        // /flow?id=1&method=list.
        return Answer(http.PostAsync(path + (path.Contains('?') ? "&" : "?") + "method=" + method + query, new FormUrlEncodedContent(fields)).Result);
    }

    public JToken Json(string path, string method, string body, string query = "") =>
        Answer(http.PostAsync(path + "?method=" + method + query, new StringContent(body, System.Text.Encoding.UTF8, "application/json")).Result);

    static JToken Answer(HttpResponseMessage response)
    {
        // A redirect or error status fails the test here, before the body is parsed.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(response.Content.ReadAsStringAsync().Result);
    }
}
