/*
 * Probes the installed chat-AI mod by reflection and exposes two things from it: its AI connection
 * settings and text drawn from its knowledge library. Two independent caches drive it. IsAvailable
 * resolves the knowledge methods once under a lock. LoadRimTalkSettings reads the other mod's
 * settings object once, until ForceReloadSettings clears it. GetKnowledgeContext needs IsAvailable
 * to succeed, and it calls IsAvailable itself. The settings getters only return what
 * LoadRimTalkSettings has already stored, so callers must run that method first. When the mod or
 * one of its members is missing, every path returns false or null.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Verse;

namespace LanviTro.Compat
{
    /// <summary>
    /// RimTalk 联动桥接 - 通过反射直接调用 RimTalk API
    /// </summary>
    internal static class RimTalkBridge
    {
        /// <summary>
        /// The first call to IsAvailable fixes the probe result for the process, including a failed
        /// result. No path resets these two flags.
        /// </summary>
        private static bool _initAttempted = false;
        private static bool _isAvailable = false;
        private static readonly object _lock = new object();

        // RimTalk 知识库接口
        private static MethodInfo _getCommonKnowledgeMethod;
        /// <summary>
        /// Instance method on the library object that GetCommonKnowledge returns. It is chosen as
        /// the first public overload with a string first parameter, an int second parameter and at
        /// least three parameters in all.
        /// </summary>
        private static MethodInfo _injectKnowledgeMethod;

        // RimTalk 设置缓存
        private static string _rimtalkApiKey;
        /// <summary>
        /// The four strings below stay null until LoadRimTalkSettings finds a matching member. They
        /// also become null again after ForceReloadSettings.
        /// </summary>
        private static string _rimtalkEndpoint;
        private static string _rimtalkModel;
        private static string _rimtalkProvider;
        /// <summary>
        /// Set at the start of a load attempt, so a load that finds nothing is not repeated until
        /// ForceReloadSettings clears the flag.
        /// </summary>
        private static bool _settingsChecked = false;

        /// <summary>
        /// 检查 RimTalk 是否可用
        /// </summary>
        public static bool IsAvailable()
        {
            // The user toggle is read before the cache on every call. Turning it off hides the
            // integration without touching the cached probe result.
            if (!LanviTroSettings.RimTalkIntegrationEnabled)
                return false;

            lock (_lock)
            {
                if (_initAttempted)
                    return _isAvailable;

                // Marked before probing, so each early return and each caught exception below also
                // becomes the cached answer of false.
                _initAttempted = true;

                try
                {
                    // 尝试获取 RimTalk 的 MemoryManager 类型
                    var memoryManagerType = AccessTools.TypeByName("RimTalk.Memory.MemoryManager");
                    if (memoryManagerType == null)
                    {
                        Log.Message("[LanviTro] RimTalk.Memory.MemoryManager not found - RimTalk not installed");
                        return false;
                    }

                    // 获取 CommonKnowledgeLibrary 类型
                    var knowledgeLibraryType = AccessTools.TypeByName("RimTalk.Memory.CommonKnowledgeLibrary");
                    if (knowledgeLibraryType == null)
                    {
                        Log.Message("[LanviTro] RimTalk.Memory.CommonKnowledgeLibrary not found");
                        return false;
                    }

                    // 获取 GetCommonKnowledge 静态方法
                    _getCommonKnowledgeMethod = AccessTools.Method(
                        memoryManagerType,
                        "GetCommonKnowledge",
                        null  // 无参数重载
                    );

                    // GetCommonKnowledge is later invoked with a null target, so it has to be
                    // static and has to return the library instance.
                    if (_getCommonKnowledgeMethod == null)
                    {
                        Log.Message("[LanviTro] GetCommonKnowledge method not found");
                        return false;
                    }

                    // 获取 InjectKnowledgeWithDetails 实例方法
                    _injectKnowledgeMethod = knowledgeLibraryType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == "InjectKnowledgeWithDetails" &&
                                             m.GetParameters().Length >= 3 &&
                                             m.GetParameters()[0].ParameterType == typeof(string) &&
                                             m.GetParameters()[1].ParameterType == typeof(int));

                    // The string and int positions are fixed because GetKnowledgeContext always
                    // fills slot 0 with the query text and slot 1 with the entry limit.
                    if (_injectKnowledgeMethod == null)
                    {
                        Log.Message("[LanviTro] InjectKnowledgeWithDetails method not found");
                        return false;
                    }

                    // The flag turns true only after all four lookups have succeeded.
                    _isAvailable = true;
                    Log.Message("[LanviTro] RimTalk integration initialized successfully");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[LanviTro] RimTalk integration init failed: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// 通过 PackageId 检查 RimTalk 是否已安装
        /// </summary>
        public static bool IsRimTalkInstalled()
        {
            try
            {
                // Case-insensitive substring match on the package id, independent of the
                // reflection probe. Any exception while reading the mod list gives false.
                foreach (var mod in LoadedModManager.RunningModsListForReading)
                {
                    if (mod.PackageIdPlayerFacing != null &&
                        mod.PackageIdPlayerFacing.IndexOf("RimTalk", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 加载 RimTalk 设置（延迟加载，在首次需要时调用）
        /// 使用 Mod.GetSettings<T>() 泛型方法确保正确获取设置实例
        /// </summary>
        public static void LoadRimTalkSettings()
        {
            if (_settingsChecked)
                return;
            // The flag is set before any work is done, so a second call during or after a failed
            // load returns at once.
            _settingsChecked = true;

            try
            {
                // 找到 RimTalk mod
                var rimtalkMod = LoadedModManager.ModHandles.FirstOrDefault(m =>
                    m.Content?.PackageIdPlayerFacing?.IndexOf("RimTalk", StringComparison.OrdinalIgnoreCase) >= 0);

                // The first mod handle whose package id contains the same text in any case is
                // used. The handle is the other mod's Mod subclass instance.
                if (rimtalkMod == null)
                {
                    Log.Message($"[LanviTro] RimTalk mod instance not found in ModHandles");
                    return;
                }

                // 方法1: 使用 GetSettings<T>() 泛型方法
                ModSettings settingsInstance = null;
                try
                {
                    // The open generic GetSettings method on Verse's Mod class, closed below over
                    // the base ModSettings type.
                    var getSettingsMethod = typeof(Mod).GetMethod("GetSettings", BindingFlags.Public | BindingFlags.Instance);
                    if (getSettingsMethod != null)
                    {
                        // 尝试 GetSettings<ModSettings> 获取任意 ModSettings
                        var genericMethod = getSettingsMethod.MakeGenericMethod(typeof(ModSettings));
                        // An exception here is swallowed, and the null result sends control to the
                        // field scan below.
                        settingsInstance = genericMethod.Invoke(rimtalkMod, null) as ModSettings;
                    }
                }
                catch { }

                // 方法2: 反射查找字段（备选）
                if (settingsInstance == null)
                {
                    // Scans the runtime Mod subclass for an instance field typed as ModSettings or
                    // a subclass of it. The first such field in reflection order wins.
                    var fields = rimtalkMod.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var settingsField = fields.FirstOrDefault(f => f.FieldType.IsSubclassOf(typeof(ModSettings)) || f.FieldType == typeof(ModSettings));
                    if (settingsField != null)
                    {
                        settingsInstance = settingsField.GetValue(rimtalkMod) as ModSettings;
                    }
                }

                if (settingsInstance == null)
                {
                    Log.Message($"[LanviTro] Could not find RimTalk settings instance via any method");
                    return;
                }

                // All names are looked up on the runtime settings type, so members of the concrete
                // subclass are found.
                var settingsType = settingsInstance.GetType();
                Log.Message($"[LanviTro] Found RimTalk settings: {settingsType.FullName}");

                // 尝试读取 API Key（多种可能的属性名）
                _rimtalkApiKey = TryGetValue(settingsType, settingsInstance, "ApiKey", "APIKey", "api_key", "apiKey", "Api_Key");
                _rimtalkEndpoint = TryGetValue(settingsType, settingsInstance, "EndpointUrl", "CustomEndpointUrl", "endpoint", "Endpoint", "CustomEndpoint", "apiEndpoint", "ApiEndpoint");
                _rimtalkModel = TryGetValue(settingsType, settingsInstance, "ModelName", "Model", "model_name", "ModelName", "ChatModel", "chatModel");
                _rimtalkProvider = TryGetProvider(settingsType, settingsInstance);

                // Only whether a key is present is logged, never the key's value.
                Log.Message($"[LanviTro] Loaded RimTalk settings: Provider={_rimtalkProvider ?? "null"}, " +
                    $"HasKey={!string.IsNullOrEmpty(_rimtalkApiKey)}, " +
                    $"Endpoint={_rimtalkEndpoint ?? "null"}, Model={_rimtalkModel ?? "null"}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[LanviTro] Failed to load RimTalk settings: {ex.Message}");
            }
        }

        /// <summary>
        /// 尝试从Settings对象获取属性值（支持多种属性名）
        /// </summary>
        private static string TryGetValue(Type type, object instance, params string[] names)
        {
            // Names are tried in the order given, property before field, ignoring case. For
            // example, with a field apiKey = "k", the first name ApiKey already matches that field
            // and "k" is returned.
            foreach (var name in names)
            {
                var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    // The first member found ends the search, even if its value is null. A getter
                    // that throws falls through to the field check and then to the next name.
                    try { return prop.GetValue(instance)?.ToString(); } catch { }
                }
                var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (field != null)
                {
                    try { return field.GetValue(instance)?.ToString(); } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// 尝试获取Provider值（包括枚举类型）
        /// </summary>
        private static string TryGetProvider(Type type, object instance)
        {
            // An enum-typed provider member yields its member name through ToString, so enum and
            // string providers give comparable strings.
            string[] providerNames = { "Provider", "APIProvider", "provider", "ApiProvider", "SelectedProvider", "CurrentProvider", "ProviderType", "AiProvider", "AIProvider" };
            foreach (var name in providerNames)
            {
                var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    try
                    {
                        var val = prop.GetValue(instance);
                        return val?.ToString();
                    }
                    catch { }
                }
                var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (field != null)
                {
                    try
                    {
                        var val = field.GetValue(instance);
                        return val?.ToString();
                    }
                    catch { }
                }
            }
            // 如果没找到，尝试查找类型匹配的属性（如ProviderDef）
            var providerDefProp = type.GetProperty("ProviderDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // Used only when no name above matched. Here the provider is a definition object, and
            // the value is its label property when it has one, otherwise its ToString.
            if (providerDefProp != null)
            {
                try
                {
                    var def = providerDefProp.GetValue(instance);
                    if (def != null)
                    {
                        // 尝试获取label属性
                        var labelProp = def.GetType().GetProperty("label", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (labelProp != null)
                            return labelProp.GetValue(def)?.ToString();
                        return def.ToString();
                    }
                }
                catch { }
            }
            // 尝试providerDef字段
            var providerDefField = type.GetField("providerDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (providerDefField != null)
            {
                try
                {
                    var def = providerDefField.GetValue(instance);
                    if (def != null)
                    {
                        var labelProp = def.GetType().GetProperty("label", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (labelProp != null)
                            return labelProp.GetValue(def)?.ToString();
                        return def.ToString();
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// 强制重新加载设置
        /// </summary>
        public static void ForceReloadSettings()
        {
            // Only clears the cache. Nothing is reread until LoadRimTalkSettings is called again.
            _settingsChecked = false;
            _rimtalkApiKey = null;
            _rimtalkEndpoint = null;
            _rimtalkModel = null;
            _rimtalkProvider = null;
        }

        /// <summary>
        /// 获取 RimTalk API Key
        /// </summary>
        public static string GetRimTalkApiKey()
        {
            // These getters never trigger loading. Each returns null until LoadRimTalkSettings has
            // run and found the member.
            return _rimtalkApiKey;
        }

        /// <summary>
        /// 获取 RimTalk Endpoint
        /// </summary>
        public static string GetRimTalkEndpoint()
        {
            return _rimtalkEndpoint;
        }

        /// <summary>
        /// 获取 RimTalk Model
        /// </summary>
        public static string GetRimTalkModel()
        {
            return _rimtalkModel;
        }

        /// <summary>
        /// 获取 RimTalk Provider
        /// </summary>
        public static string GetRimTalkProvider()
        {
            return _rimtalkProvider;
        }

        /// <summary>
        /// 从 RimTalk 知识库获取上下文
        /// </summary>
        /// <param name="contextText">用于检索的上下文文本</param>
        /// <param name="maxEntries">最大知识条目数</param>
        /// <returns>知识库内容，如果失败返回 null</returns>
        public static string GetKnowledgeContext(string contextText, int maxEntries = 5)
        {
            // A failed probe or a disabled toggle both give null here. Callers cannot tell these
            // cases apart from an empty result.
            if (!IsAvailable())
                return null;

            try
            {
                // 获取 CommonKnowledgeLibrary 实例
                var library = _getCommonKnowledgeMethod.Invoke(null, null);
                // No library instance means no knowledge, so null is returned without invoking the
                // injection method.
                if (library == null)
                    return null;

                // 调用 InjectKnowledgeWithDetails 方法
                // 参数: contextText, maxEntries, 其他可选参数...
                var paramCount = _injectKnowledgeMethod.GetParameters().Length;
                object[] args;

                // Only the query text and the limit are supplied, and every trailing parameter
                // gets null. MethodInfo.Invoke turns null into the default value for value-type
                // parameters.
                if (paramCount == 3)
                {
                    args = new object[] { contextText, maxEntries, null };
                }
                else if (paramCount == 4)
                {
                    args = new object[] { contextText, maxEntries, null, null };
                }
                else if (paramCount == 5)
                {
                    args = new object[] { contextText, maxEntries, null, null, null };
                }
                else
                {
                    // Generic case for six or more parameters. With six, args becomes
                    // [contextText, maxEntries, null, null, null, null]. Fewer than three cannot
                    // occur because of the filter in IsAvailable.
                    args = new object[paramCount];
                    args[0] = contextText;
                    args[1] = maxEntries;
                    for (int i = 2; i < paramCount; i++)
                        args[i] = null;
                }

                // A result that is not a string comes back as null through the as cast.
                var result = _injectKnowledgeMethod.Invoke(library, args);
                return result as string;
            }
            catch (Exception ex)
            {
                Log.Warning($"[LanviTro] Failed to get RimTalk knowledge: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 构建兄弟对话专用的知识库提示
        /// 从游戏上下文和事件上下文获取知识
        /// </summary>
        public static string BuildKnowledgePromptForChat(string gameContext, string eventContext = null)
        {
            if (!IsAvailable())
                return null;

            // The query is the game context, then a space and the event context when one is given.
            // For example, "winter" and "raid" become "winter raid". A null gameContext appends
            // nothing.
            var queryText = new StringBuilder();
            queryText.Append(gameContext);
            if (!string.IsNullOrEmpty(eventContext))
            {
                queryText.Append(" ");
                queryText.Append(eventContext);
            }

            // Chat prompts are capped at three knowledge entries, not the default of five.
            return GetKnowledgeContext(queryText.ToString(), 3);
        }
    }
}
