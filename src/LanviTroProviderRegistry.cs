/*
 * Fixed facts about each AI provider: its menu label, its OpenAI-style chat-completions URL, its
 * default model, whether it needs an API key and any extra request headers.
 */
using System;
using System.Collections.Generic;

namespace LanviTro
{
    /// <summary>
    /// Every LanviTroProvider value has an entry in the table; for a value without one, the getters
    /// fall back to the enum name, a null URL, an empty model and no key.
    /// </summary>
    public static class LanviTroProviderRegistry
    {
        private class ProviderInfo
        {
            public string label;
            public string endpointUrl;
            public string defaultModel;
            public bool requiresApiKey;
        }

        /// <summary>
        /// None is the only entry without a URL; it and Player2, a local app on localhost, are the
        /// two that need no API key. Every URL ends in the OpenAI-style chat/completions path.
        /// </summary>
        private static readonly Dictionary<LanviTroProvider, ProviderInfo> providers = new Dictionary<LanviTroProvider, ProviderInfo>
        {
            [LanviTroProvider.None] = new ProviderInfo { label = "None", endpointUrl = null, defaultModel = "", requiresApiKey = false },
            [LanviTroProvider.OpenAI] = new ProviderInfo { label = "OpenAI", endpointUrl = "https://api.openai.com/v1/chat/completions", defaultModel = "gpt-4o-mini", requiresApiKey = true },
            [LanviTroProvider.DeepSeek] = new ProviderInfo { label = "DeepSeek", endpointUrl = "https://api.deepseek.com/chat/completions", defaultModel = "deepseek-chat", requiresApiKey = true },
            [LanviTroProvider.Google] = new ProviderInfo { label = "Google Gemini", endpointUrl = "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions", defaultModel = "gemini-2.0-flash", requiresApiKey = true },
            [LanviTroProvider.Grok] = new ProviderInfo { label = "Grok", endpointUrl = "https://api.x.ai/v1/chat/completions", defaultModel = "grok-3-mini", requiresApiKey = true },
            [LanviTroProvider.GLM] = new ProviderInfo { label = "GLM", endpointUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions", defaultModel = "glm-4-flash", requiresApiKey = true },
            [LanviTroProvider.OpenRouter] = new ProviderInfo { label = "OpenRouter", endpointUrl = "https://openrouter.ai/api/v1/chat/completions", defaultModel = "openai/gpt-4o-mini", requiresApiKey = true },
            [LanviTroProvider.Player2] = new ProviderInfo { label = "Player2", endpointUrl = "http://localhost:4315/v1/chat/completions", defaultModel = "Default", requiresApiKey = false },
            [LanviTroProvider.SiliconFlow] = new ProviderInfo { label = "SiliconFlow", endpointUrl = "https://api.siliconflow.cn/v1/chat/completions", defaultModel = "deepseek-ai/DeepSeek-V3", requiresApiKey = true },
        };

        /// <summary>
        /// For example, GetLabel(Google) gives "Google Gemini", while a value outside the table,
        /// such as (LanviTroProvider)42, gives its name "42".
        /// </summary>
        public static string GetLabel(LanviTroProvider provider) => providers.TryGetValue(provider, out var p) ? p.label : provider.ToString();

        /// <summary>
        /// Null both for None and for any value not in the table, so callers cannot tell the two
        /// apart from this result.
        /// </summary>
        public static string GetEndpointUrl(LanviTroProvider provider) => providers.TryGetValue(provider, out var p) ? p.endpointUrl : null;

        public static string GetDefaultModel(LanviTroProvider provider) => providers.TryGetValue(provider, out var p) ? p.defaultModel : "";

        /// <summary>
        /// False for an unknown provider, since TryGetValue fails before requiresApiKey is read.
        /// </summary>
        public static bool GetRequiresApiKey(LanviTroProvider provider) => providers.TryGetValue(provider, out var p) && p.requiresApiKey;

        /// <summary>No provider needs headers beyond the key and content type.</summary>
        public static Dictionary<string, string> GetExtraHeaders(LanviTroProvider provider) => null;

        /// <summary>Parses a saved provider name; an unknown name falls back to the load default, Google.</summary>
        public static LanviTroProvider FromString(string name)
        {
            // Case is ignored, so "openai" gives OpenAI; Enum.TryParse also accepts numbers, so
            // "1" gives OpenAI, and null or empty gives Google.
            return Enum.TryParse(name, true, out LanviTroProvider provider) ? provider : LanviTroProvider.Google;
        }
    }
}
