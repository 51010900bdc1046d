// Stand-in for the DingTalk open platform and its Wlniao.Dingtalk client, which can't be reached here.
// Every answer is computed from the directory file (DINGTALK_DATA, default dingtalk.json beside the
// program); what the program sends is written to the outbox folder (DINGTALK_OUTBOX), one JSON
// record per call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Wlniao.Dingtalk.Models;

namespace Wlniao.Dingtalk.Models
{
    public class Department
    {
        public string id { get; set; }
        public string name { get; set; }
        public string parentid { get; set; }
    }

    public class UserInfo
    {
        public string userid { get; set; }
        public string name { get; set; }
        public string avatar { get; set; }
        public List<string> departments { get; set; } = new List<string>();
        /// <summary>The sign-in code the platform hands the user's page.</summary>
        public string code { get; set; }
    }

    public class FileItem
    {
        public FileItem(string path, string name)
        {
            this.path = path;
            this.name = name;
        }
        public string path { get; set; }
        public string name { get; set; }
    }

    /// <summary>The directory file: one corp with its app, departments and users.</summary>
    public class Corp
    {
        public string corpid { get; set; }
        public string appkey { get; set; }
        public string secret { get; set; }
        public string agentid { get; set; }
        public List<Department> departments { get; set; } = new List<Department>();
        public List<UserInfo> users { get; set; } = new List<UserInfo>();
    }
}

namespace Wlniao.Dingtalk
{
    public class Client
    {
        protected string appkey;
        protected string secret;
        int statusCode;
        string statusInfo = "";

        public Client(string appkey, string secret)
        {
            this.appkey = appkey;
            this.secret = secret;
        }

        protected static Corp Directory()
        {
            var path = XCore.Setting("DINGTALK_DATA", Path.Combine(AppContext.BaseDirectory, "dingtalk.json"));
            return JsonConvert.DeserializeObject<Corp>(File.ReadAllText(path));
        }

        /// <summary>The access token, empty when the key and secret are not the corp app's.</summary>
        public string GetToken(bool refresh = false)
        {
            var corp = Directory();
            // DingTalk issues access tokens from its gettoken endpoint, but this stub contacts
            // nothing: it rejects any key or secret that differs from the directory file's, and
            // builds the token locally from the key, the secret and the current UTC hour.
            if (string.IsNullOrEmpty(appkey) || appkey != corp.appkey || secret != corp.secret)
            {
                statusCode = 40089;
                statusInfo = "不合法的corpid或corpsecret";
                return "";
            }
            statusCode = 0;
            statusInfo = "ok";
            return Encryptor.GetSHA1(appkey + "&" + secret + "&" + DateTime.UtcNow.ToString("yyyyMMddHH")).ToLower();
        }
        public int StatusCode() => statusCode;
        public string StatusInfo() => statusInfo;

        public string GetTicket(bool refresh = false)
        {
            var token = GetToken(refresh);
            return token == "" ? "" : Encryptor.GetSHA1("jsapi&" + token).ToLower();
        }

        /// <summary>Runs the call with the directory when the app's token is good.</summary>
        protected ApiResult<T> Call<T>(Func<Corp, ApiResult<T>> call)
        {
            if (GetToken() == "")
            {
                return Fail<T>(statusCode.ToString(), statusInfo);
            }
            return call(Directory());
        }
        protected static ApiResult<T> Fail<T>(string code, string message) => new ApiResult<T> { code = code, message = message };
        protected static ApiResult<T> Ok<T>(T data) => new ApiResult<T> { success = true, code = "0", message = "ok", data = data };

        /// <summary>Writes one record of what was sent and returns its id.</summary>
        protected static string Outbox(string kind, object record)
        {
            var id = Guid.NewGuid().ToString("N");
            var folder = XCore.Setting("DINGTALK_OUTBOX", "outbox");
            System.IO.Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + kind + "-" + id + ".json");
            // Nothing reaches the platform here: each send, upload or to-do change in this stub
            // only writes a JSON file to the outbox folder, and the generated id is returned as if
            // the platform had issued it.
            File.WriteAllText(file, JsonConvert.SerializeObject(new { id, kind, time = DateTime.Now, record }, Formatting.Indented));
            return id;
        }
    }

    public class ClientContact : Client
    {
        public ClientContact(string appkey, string secret) : base(appkey, secret) { }

        public ApiResult<Department> DepartmentGet(string id) => Call(corp =>
        {
            var dept = corp.departments.FirstOrDefault(a => a.id == id);
            return dept == null ? Fail<Department>("60003", "部门不存在") : Ok(dept);
        });

        /// <summary>The sub-departments of id, with theirs too when recursive.</summary>
        public ApiResult<List<Department>> DepartmentList(string id, bool recursive) => Call(corp =>
        {
            var list = new List<Department>();
            var parents = new List<string> { id };
            while (parents.Count > 0)
            {
                var children = corp.departments.Where(a => parents.Contains(a.parentid)).ToList();
                list.AddRange(children);
                parents = recursive ? children.Select(a => a.id).ToList() : new List<string>();
            }
            return Ok(list);
        });

        public ApiResult<List<UserInfo>> GetDeptMemberList(string dept, int size, int offset, string order) => Call(corp =>
            Ok(corp.users.Where(a => a.departments.Contains(dept)).Skip(offset).Take(size).ToList()));

        public ApiResult<List<UserInfo>> GetDeptMemberListSimple(string dept, int size, int offset, string order) =>
            GetDeptMemberList(dept, size, offset, order);

        public ApiResult<UserInfo> GetUser(string userid) => Call(corp =>
        {
            var user = corp.users.FirstOrDefault(a => a.userid == userid);
            return user == null ? Fail<UserInfo>("60121", "找不到该用户") : Ok(user);
        });

        /// <summary>The user whose page was handed this sign-in code.</summary>
        public ApiResult<string> GetUserId(string code) => Call(corp =>
        {
            var user = string.IsNullOrEmpty(code) ? null : corp.users.FirstOrDefault(a => a.code == code);
            return user == null ? Fail<string>("40078", "不存在的临时授权码") : Ok(user.userid);
        });
    }

    public class ClientMessage : Client
    {
        public ClientMessage(string appkey, string secret) : base(appkey, secret) { }

        /// <summary>A work notice from the app to the users in the comma list.</summary>
        public ApiResult<string> SendCorpMessage(object msg, string agentid, string userid) => Call(corp =>
        {
            var users = userid.SplitBy();
            if (agentid != corp.agentid)
            {
                return Fail<string>("40056", "不合法的agentid");
            }
            if (users.Length == 0 || users.Any(u => corp.users.All(a => a.userid != u)))
            {
                return Fail<string>("40031", "不合法的UserID列表");
            }
            return Ok(Outbox("corpmessage", new { agentid, userid, msg }));
        });

        /// <summary>A message from one user into the chat cid.</summary>
        public ApiResult<string> SendToMessage(object msg, string sender, string cid) => Call(corp =>
        {
            if (string.IsNullOrEmpty(cid))
            {
                return Fail<string>("40035", "缺少参数 cid");
            }
            return Ok(Outbox("chatmessage", new { sender, cid, msg }));
        });
    }

    public class ClientCspace : Client
    {
        public ClientCspace(string appkey, string secret) : base(appkey, secret) { }

        /// <summary>Uploads the file and answers its media id.</summary>
        public ApiResult<string> SingleUpload(string agentid, FileItem file) => Call(corp =>
        {
            if (!File.Exists(file.path))
            {
                return Fail<string>("40004", "文件不存在");
            }
            // This stub reads only the file's size and uploads no content, whereas a real upload
            // sends the file's bytes and the platform issues the media id.
            return Ok("@" + Outbox("upload", new { agentid, file.name, size = new FileInfo(file.path).Length }));
        });

        /// <summary>Sends an uploaded file to the user's chat with the app.</summary>
        public ApiResult<string> AddToSingleChat(string userid, string agentid, string media_id, string file_name) => Call(corp =>
        {
            if (corp.users.All(a => a.userid != userid))
            {
                return Fail<string>("40031", "不合法的UserID");
            }
            return Ok(Outbox("singlechat", new { userid, agentid, media_id, file_name }));
        });
    }

    /// <summary>To-do records in the users' work lists.</summary>
    public class ClientWorker : Client
    {
        public ClientWorker(string appkey, string secret) : base(appkey, secret) { }

        public ApiResult<string> WorkrecordAdd(string userid, string title, string url, string description) => Call(corp =>
            corp.users.Any(a => a.userid == userid) ? Ok(Outbox("workrecord-add", new { userid, title, url, description })) : Fail<string>("40031", "不合法的UserID"));

        public ApiResult<string> WorkrecordUpdate(string userid, string record_id) => Call(corp =>
            Ok(Outbox("workrecord-done", new { userid, record_id })));
    }
}
