/*
 * Attaches by reflection to a multiplayer client assembly, if one is loaded, to read the local
 * player's display name and the names of other logged-in users. IsAvailable finds the assembly and
 * its Client type, reads the static Instance, and caches the connection, Uuid, display-name and
 * user-list members from the instance's runtime type. A null Instance leaves the probe open for
 * retry. Other failures are cached until EnsureInitialized resets them. Every name returned passes
 * through SanitizeName, which strips rich-text tags and a leading bracket tag and cuts the result
 * to twelve characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanviTro.Compat
{
    /// <summary>
    /// Phinix 多人游戏桥接 - 通过反射访问 Phinix API
    /// </summary>
    internal static class PhinixBridge
    {
        /// <summary>
        /// Probe state shared by IsAvailable and EnsureInitialized. The lock only covers the body
        /// of IsAvailable.
        /// </summary>
        private static bool _initAttempted = false;
        private static bool _isAvailable = false;
        private static readonly object _lock = new object();

        // Phinix Client 属性缓存
        private static MethodInfo _tryGetDisplayNameMethod;
        private static MethodInfo _getUsersMethod;
        private static PropertyInfo _uuidProperty;
        private static PropertyInfo _connectedProperty;
        /// <summary>
        /// The live client object. Every cached member is invoked against it.
        /// </summary>
        private static object _clientInstance;

        // Phinix Package ID
        private const string PackageId = "phinix";

        /// <summary>
        /// 检查 Phinix 是否可用并初始化
        /// </summary>
        public static bool IsAvailable()
        {
            lock (_lock)
            {
                if (_initAttempted)
                    return _isAvailable;

                _initAttempted = true;

                try
                {
                    // 尝试获取 Phinix 程序集
                    var phinixAssembly = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name?.IndexOf("Phinix", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            a.GetName().Name?.IndexOf(PackageId, StringComparison.OrdinalIgnoreCase) >= 0);

                    // The first loaded assembly whose simple name contains phinix in any case is
                    // used.
                    if (phinixAssembly == null)
                    {
                        Verse.Log.Message("[LanviTro] Phinix assembly not found");
                        return false;
                    }

                    // 获取 Client 类型
                    Type clientType = null;
                    // GetTypes can throw ReflectionTypeLoadException when some types fail to load.
                    // That failure is swallowed, and the fixed full name below is tried instead.
                    try
                    {
                        clientType = phinixAssembly.GetTypes()
                            .FirstOrDefault(t => t.Name == "Client" && t.FullName.StartsWith("Phinix"));
                    }
                    catch { }

                    if (clientType == null)
                    {
                        clientType = phinixAssembly.GetType("PhinixClient.Client");
                    }

                    if (clientType == null)
                    {
                        Verse.Log.Message("[LanviTro] Phinix Client type not found");
                        return false;
                    }

                    // 获取 Client.Instance 静态字段
                    var instanceField = clientType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                    if (instanceField == null)
                    {
                        Verse.Log.Message("[LanviTro] Phinix Client.Instance field not found");
                        return false;
                    }

                    _clientInstance = instanceField.GetValue(null);
                    if (_clientInstance == null)
                    {
                        Verse.Log.Message("[LanviTro] Phinix Client.Instance is null (not yet initialized)");
                        // Instance is usually null only because the client has not started yet.
                        // Clearing the flag lets the next IsAvailable call probe again, not return
                        // a cached false.
                        _initAttempted = false; // 允许下次重试
                        return false;
                    }

                    // 缓存需要的属性和方法
                    var clientTypeRuntime = _clientInstance.GetType();
                    // Members come from the runtime type, which may be a subclass of the Client
                    // type found above. Connected is tried first, then IsConnected.
                    _connectedProperty = clientTypeRuntime.GetProperty("Connected", BindingFlags.Public | BindingFlags.Instance);
                    if (_connectedProperty == null)
                    {
                        _connectedProperty = clientTypeRuntime.GetProperty("IsConnected", BindingFlags.Public | BindingFlags.Instance);
                    }

                    _uuidProperty = clientTypeRuntime.GetProperty("Uuid", BindingFlags.Public | BindingFlags.Instance);
                    _tryGetDisplayNameMethod = clientTypeRuntime.GetMethod("TryGetDisplayName", BindingFlags.Public | BindingFlags.Instance);
                    // The one-bool overload is preferred because GetOnlinePlayerNames passes
                    // exactly one bool. The name-only lookup is a fallback when that overload is
                    // absent.
                    _getUsersMethod = clientTypeRuntime.GetMethod("GetUsers", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(bool) }, null);
                    if (_getUsersMethod == null)
                    {
                        _getUsersMethod = clientTypeRuntime.GetMethod("GetUsers", BindingFlags.Public | BindingFlags.Instance);
                    }

                    // Availability only means the members were cached. It does not require an open
                    // connection, which is checked and logged separately.
                    _isAvailable = true;
                    var connected = CheckConnection();
                    var uuid = _uuidProperty?.GetValue(_clientInstance) as string ?? "null";
                    Verse.Log.Message($"[LanviTro] Phinix integration initialized. Connected={connected}, Uuid={uuid}, HasGetUsers={_getUsersMethod != null}, HasTryGetDisplayName={_tryGetDisplayNameMethod != null}");
                    return true;
                }
                catch (Exception ex)
                {
                    Verse.Log.Warning($"[LanviTro] Phinix integration init failed: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// 确保Phinix初始化成功（每次调用前检查）
        /// </summary>
        public static void EnsureInitialized()
        {
            // 如果上次失败了，重试初始化
            if (!_initAttempted || !_isAvailable)
            {
                // This runs when no probe has happened or the last one failed. After a successful
                // probe it does nothing, so callers can run it before every query.
                _initAttempted = false;
                _isAvailable = false;
                IsAvailable();
            }
        }

        /// <summary>
        /// 检查 Phinix 连接状态
        /// </summary>
        private static bool CheckConnection()
        {
            // Outcomes: no instance gives false, no connection property gives true, a non-bool
            // value gives true, a bool value is returned as is, and an exception gives false.
            if (_clientInstance == null)
                return false;

            if (_connectedProperty == null)
                return _clientInstance != null; // 对象存在但无Connected属性，假设已连接

            try
            {
                var connected = _connectedProperty.GetValue(_clientInstance);
                if (connected is bool b)
                    return b;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取本地玩家 Phinix 显示名称
        /// </summary>
        public static string GetPlayerDisplayName()
        {
            if (!IsAvailable())
                return null;

            if (_clientInstance == null)
                return null;

            try
            {
                // 方法1: 通过 Uuid 获取显示名称
                if (_uuidProperty != null && _tryGetDisplayNameMethod != null)
                {
                    var uuid = _uuidProperty.GetValue(_clientInstance) as string;
                    if (!string.IsNullOrEmpty(uuid) && _tryGetDisplayNameMethod != null)
                    {
                        // TryGetDisplayName is called in the out-parameter form. Slot 1 starts
                        // null and Invoke writes the out value back into the array, and the return
                        // value is cast to bool.
                        var parameters = new object[] { uuid, null };
                        if ((bool)_tryGetDisplayNameMethod.Invoke(_clientInstance, parameters))
                        {
                            var displayName = parameters[1] as string;
                            if (displayName != null)
                            {
                                return SanitizeName(displayName);
                            }
                        }
                    }
                }

                // 方法2: 尝试从 Settings 获取 DisplayName
                var settingsProp = _clientInstance.GetType().GetProperty("Settings", BindingFlags.Public | BindingFlags.Instance);
                // Reached when the Uuid lookup is missing, fails or gives null.
                // Settings.DisplayName is then sanitized, so an empty name there still results in
                // null.
                if (settingsProp != null)
                {
                    var settings = settingsProp.GetValue(_clientInstance);
                    if (settings != null)
                    {
                        var displayNameProp = settings.GetType().GetProperty("DisplayName", BindingFlags.Public | BindingFlags.Instance);
                        if (displayNameProp != null)
                        {
                            var name = displayNameProp.GetValue(settings) as string;
                            return SanitizeName(name);
                        }
                    }
                }
            }
            catch
            {
                // 忽略访问错误
            }

            return null;
        }

        /// <summary>
        /// 清理名称中的富文本标记
        /// </summary>
        public static string SanitizeName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return null;

            // Example: "<color=red>[VIP] Alexander_the_Great</color>" loses both tags, then the
            // "[VIP] " prefix, and after trimming is cut to "Alexander_th".
            var cleaned = raw;
            // 移除 <color=...> </color>
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"<color=[^>]*>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"<b>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"</b>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"<i>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"</i>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"<size=[^>]*>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"</size>", "");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"</color>", "");
            // Catch-all pass that removes any angle-bracket tag the specific patterns above did
            // not match.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"<[^>]+>", "");
            // 移除前缀标签如 [abc]
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"^\[[^\]]*\]\s*", "");
            cleaned = cleaned.Trim();

            // Names are cut to the first twelve UTF-16 characters after cleaning. Shorter names
            // are kept unchanged.
            if (cleaned.Length > 12)
            {
                cleaned = cleaned.Substring(0, 12);
            }

            // Input that is empty after cleaning, or only whitespace, such as "[tag]" alone, gives
            // null, not an empty string.
            return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
        }

        /// <summary>
        /// 检查 Phinix mod 是否已加载
        /// </summary>
        public static bool IsPhinixLoaded()
        {
            // Case-insensitive substring test on the package id of each running mod. It does not
            // depend on the reflection probe.
            foreach (var mod in Verse.LoadedModManager.RunningModsListForReading)
            {
                if (mod.PackageIdPlayerFacing != null &&
                    mod.PackageIdPlayerFacing.IndexOf(PackageId, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查是否当前正在多人游戏中（Phinix已初始化且已连接）
        /// </summary>
        public static bool IsPhinixConnected()
        {
            if (!IsAvailable())
                return false;

            return CheckConnection();
        }

        /// <summary>
        /// 获取在线玩家昵称列表
        /// </summary>
        public static List<string> GetOnlinePlayerNames()
        {
            var names = new List<string>();

            // Retries a failed or pending probe on every call, so names appear once the client has
            // started.
            EnsureInitialized();

            if (!IsAvailable() || _clientInstance == null || _getUsersMethod == null)
                return names;

            try
            {
                // 调用 GetUsers(bool includeMe)
                var result = _getUsersMethod.Invoke(_clientInstance, new object[] { true });
                // The result list is always a new non-null list. Each early return gives it back
                // empty.
                if (result == null)
                    return names;

                var enumerable = result as System.Collections.IEnumerable;
                if (enumerable == null)
                    return names;

                // 获取本地Uuid用于过滤自己
                var localUuid = _uuidProperty?.GetValue(_clientInstance) as string;

                // The call asked for the local user too, so that user is removed here by Uuid.
                // This filter applies only when the local Uuid is known.
                foreach (var user in enumerable)
                {
                    if (user == null) continue;

                    var userType = user.GetType();
                    var userUuid = userType.GetProperty("Uuid", BindingFlags.Public | BindingFlags.Instance)?.GetValue(user) as string;
                    if (!string.IsNullOrEmpty(localUuid) && userUuid == localUuid)
                        continue; // 排除自己

                    var loggedInProp = userType.GetProperty("LoggedIn", BindingFlags.Public | BindingFlags.Instance);
                    // A missing LoggedIn property, or a value that is not a bool, counts as logged
                    // in. Only an explicit false skips the user.
                    if (loggedInProp != null)
                    {
                        var loggedIn = loggedInProp.GetValue(user);
                        if (loggedIn is bool loggedInBool && !loggedInBool)
                            continue; // 跳过未登录的用户
                    }

                    var displayNameProp = userType.GetProperty("DisplayName", BindingFlags.Public | BindingFlags.Instance);
                    if (displayNameProp != null)
                    {
                        var raw = displayNameProp.GetValue(user) as string;
                        var name = SanitizeName(raw);
                        // Users whose names sanitize to null are dropped. Duplicate names are
                        // kept.
                        if (!string.IsNullOrEmpty(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception part-way through the loop still returns the names collected before
                // it.
                Verse.Log.Warning($"[LanviTro] Failed to get Phinix online players: {ex.Message}");
            }

            return names;
        }
    }
}
