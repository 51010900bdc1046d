using System;
using Wlniao;
using Wlniao.Log;
using Wlniao.Text;

/// <summary>
/// Fixed constants for the whole application: the system name, the version and the cookie value.
/// </summary>
public class SourceConfig {
    /// <summary>测试手机号</summary>
    internal const string TestMobile = "13900000000";
    /// <summary>
    /// 软件版本
    /// </summary>
    internal const string Version = "0.1.0";
    /// <summary>
    /// 系统名称
    /// </summary>
    internal const string SystemName = "会议助手";
    /// <summary>
    /// cookie 的安全码
    /// </summary>
    internal const string CookieSafe = "wemeet";
}
