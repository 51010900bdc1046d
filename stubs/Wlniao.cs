// Stand-in for the core Wlniao library (no registry serves it): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Wlniao
{
    /// <summary>Host settings, read from environment variables.</summary>
    public static class XCore
    {
        public static string Setting(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
        public static int ListenPort => int.Parse(Setting("WLN_LISTEN_PORT", "5000"));
    }

    public static class DbConnectInfo
    {
        public static string WLN_CONNSTR_MYSQL => XCore.Setting("WLN_CONNSTR_MYSQL", "Server=localhost;Database=wemeet;User=wemeet;Password=wemeet;");
    }

    /// <summary>A call's answer: success, message, code and data.</summary>
    public class ApiResult<T>
    {
        public bool success { get; set; }
        public string message { get; set; }
        public string code { get; set; }
        public T data { get; set; }
    }

    public static class DateTools
    {
        public static long GetUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public static long GetUnix(string time) => new DateTimeOffset(DateTime.Parse(time)).ToUnixTimeSeconds();
        public static DateTime GetNow() => DateTime.Now;
        public static DateTime Convert(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        public static DateTime ConvertToUtc(string time) => DateTime.Parse(time);
        public static string FormatUnix(long unix, string format) => Convert(unix).ToString(format);
    }

    public static class Convert
    {
        public static long ToLong(string s) => long.TryParse(s, out var v) ? v : 0;
        public static string ToTimeString(DateTime time) => time.ToString("yyyy-MM-dd HH:mm");
    }

    public static class Encryptor
    {
        public static string Md5Encryptor32(string s, int times = 1)
        {
            for (var i = 0; i < times; i++)
            {
                s = System.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLower();
            }
            return s;
        }
        public static string GetSHA1(string s) => System.Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s)));
        static Aes Cipher(string key, string iv)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(iv));
            return aes;
        }
        public static string AesEncrypt(string s, string key, string iv)
        {
            using var aes = Cipher(key, iv);
            return System.Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(s), aes.IV));
        }
        /// <summary>Empty when the text was not made with this key.</summary>
        public static string AesDecrypt(string s, string key, string iv)
        {
            try
            {
                using var aes = Cipher(key, iv);
                return Encoding.UTF8.GetString(aes.DecryptCbc(System.Convert.FromBase64String(s), aes.IV));
            }
            catch
            {
                return "";
            }
        }
    }
}

namespace Wlniao.Text
{
    public static class StringUtil
    {
        public static string UrlEncode(string s) => Uri.EscapeDataString(s ?? "");
        public static string Join(string[] items) => string.Join(",", items);
        public static bool IsIP(string s) => IPAddress.TryParse(s, out _);
        public static string GetTitleCase(string s) => string.IsNullOrEmpty(s) ? "" : char.ToUpper(s[0]) + s.Substring(1);
        public static string CreateRndStrE(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }
    }
}

/// <summary>SplitBy is called from files that share no Wlniao namespace, so it stands in the global one.</summary>
public static class SplitByExtensions
{
    /// <summary>Splits on the separators (a comma by default), trims and drops empties; null gives none.</summary>
    public static string[] SplitBy(this string s, params string[] separators)
    {
        if (s == null) return new string[0];
        return s.Split(separators.Length == 0 ? new[] { "," } : separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}

namespace Wlniao.Data
{
    public class Pager<T>
    {
        public int page { get; set; }
        public int size { get; set; }
        public int total { get; set; }
        public string message { get; set; }
        public List<T> rows { get; set; } = new List<T>();
        /// <summary>A page or size below one counts as the first page of 20 rows.</summary>
        public int skip
        {
            get
            {
                if (page < 1) page = 1;
                if (size < 1) size = 20;
                return (page - 1) * size;
            }
        }
    }

    public static class ExpressionExtensions
    {
        /// <summary>Both conditions over one parameter, so that EF can still translate it.</summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var body = new Rebind(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), left.Parameters);
        }
        class Rebind(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}

namespace Wlniao.IO
{
    public static class PathTool
    {
        /// <summary>A path below the working folder; a rooted path stays as it is.</summary>
        public static string Map(params string[] parts) => System.IO.Path.GetFullPath(System.IO.Path.Combine(parts.Skip(1).Select(p => p.TrimStart('/')).Prepend(parts[0]).Prepend(System.IO.Directory.GetCurrentDirectory()).ToArray()));
        public static string JoinPath(string a, string b) => System.IO.Path.Combine(a, b);
    }
}

namespace Wlniao.XServer
{
    public static class XStorage
    {
        public static class Local
        {
            public static bool Using => true;
            public static string Path => XCore.Setting("WLN_STORAGE_PATH", "storage");
        }
        public static string UploadPath => XCore.Setting("WLN_UPLOAD_PATH", "storage/upload");
    }
}

namespace Wlniao.Log
{
    public static class Loger
    {
        public static void Error(string message) => Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [error] " + message);
    }
}

namespace Wlniao.OpenApi
{
    public static class Tool
    {
        /// <summary>This machine's first IPv4 address, for the settings page.</summary>
        public static string GetIP()
        {
            var ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            return ip == null ? "127.0.0.1" : ip.ToString();
        }
    }
}
