/*
 * Turns stored authorization settings into an LLMEndpointConfig holding the endpoint, key, model,
 * timeout and access mode for AI calls. Each of the three public resolve entry points picks an
 * effective mode with ResolveEffectiveAuthMode, clamps the timeout with NormalizeTimeout and hands
 * off to ResolveCore. ResolveCore always builds the endpoint from the API key, base URL and model,
 * then stamps the mode. For license mode, or whenever a license key is present, it also adds the
 * lease state from LicenseLeaseManager. CommercialAuthModes keeps every mode string to one of
 * three canonical spellings or empty.
 */
using System;
using System.Linq;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Normalize maps any casing of the three names to their canonical spelling, e.g. "byok"
    /// becomes "BYOK"; null, blank or unknown text becomes an empty string, which every Is* check
    /// treats as no mode.
    /// </summary>
    public static class CommercialAuthModes
    {
        public const string Byok = "BYOK";
        public const string License = "License";
        public const string Free = "Free";

        public static string Normalize(string value)
        {
            if (string.Equals(value, License, StringComparison.OrdinalIgnoreCase))
            {
                return License;
            }
            if (string.Equals(value, Byok, StringComparison.OrdinalIgnoreCase))
            {
                return Byok;
            }
            if (string.Equals(value, Free, StringComparison.OrdinalIgnoreCase))
            {
                return Free;
            }
            return string.Empty;
        }

        public static bool IsLicense(string value)
        {
            return string.Equals(Normalize(value), License, StringComparison.Ordinal);
        }

        public static bool IsByok(string value)
        {
            return string.Equals(Normalize(value), Byok, StringComparison.Ordinal);
        }

        public static bool IsFree(string value)
        {
            return string.Equals(Normalize(value), Free, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Carries one resolved endpoint; IsLicenseMode and ChatCompletionsUrl are recomputed from
    /// AuthMode and BaseUrl on each read.
    /// </summary>
    public sealed class LLMEndpointConfig
    {
        public string AuthMode { get; set; }
        public string ApiKey { get; set; }
        public string BaseUrl { get; set; }
        public string ModelName { get; set; }
        public int TimeoutSeconds { get; set; }
        public bool IsConfigured { get; set; }
        public string ErrorMessage { get; set; }
        public string LicenseRuntimeState { get; set; }

        public bool IsLicenseMode
        {
            get { return CommercialAuthModes.IsLicense(AuthMode); }
        }

        public string ChatCompletionsUrl
        {
            get { return CommercialAuthResolver.BuildChatCompletionsUrl(BaseUrl); }
        }
    }

    public static class CommercialAuthResolver
    {
        public const string LicenseGatewayBaseUrl = "https://license-gateway.example/v1";
        public const string LicenseModelName = "trados-ai-helper-model";
        public const int DefaultTimeoutSeconds = 120;
        public const int DefaultQaTimeoutSeconds = 180;

        /// <summary>
        /// Uses a 30-second timeout floor by default; a null settings object yields an unconfigured
        /// result instead of an exception.
        /// </summary>
        public static LLMEndpointConfig Resolve(AIBatchSettings settings, bool requireAuth, int minimumTimeoutSeconds = 30)
        {
            if (settings == null)
            {
                return NotConfigured("Unable to read authorization settings.", minimumTimeoutSeconds);
            }
            string authMode = ResolveEffectiveAuthMode(settings.AuthMode, settings.ApiKey, settings.LicenseKey);
            int timeout = NormalizeTimeout(settings.RequestTimeoutSeconds, minimumTimeoutSeconds);
            return ResolveCore(
                authMode,
                settings.ApiKey,
                settings.LicenseKey,
                settings.BaseUrl,
                settings.ModelName,
                timeout,
                requireAuth);
        }

        /// <summary>
        /// Differs from the settings overload in its 120-second default floor and in taking the
        /// base URL from the provider name when it is a known one.
        /// </summary>
        public static LLMEndpointConfig Resolve(AppConfig config, bool requireAuth, int minimumTimeoutSeconds = 120)
        {
            if (config == null)
            {
                return NotConfigured("Unable to read authorization settings.", minimumTimeoutSeconds);
            }
            string authMode = ResolveEffectiveAuthMode(config.AuthMode, config.ApiKey, config.LicenseKey);
            int timeout = NormalizeTimeout(config.RequestTimeoutSeconds, minimumTimeoutSeconds);
            string baseUrl = ResolveByokBaseUrl(config);
            return ResolveCore(
                authMode,
                config.ApiKey,
                config.LicenseKey,
                baseUrl,
                config.ModelName,
                timeout,
                requireAuth);
        }

        /// <summary>
        /// Runs the same mode, timeout and core steps as Resolve on individual values instead of a
        /// settings object.
        /// </summary>
        public static LLMEndpointConfig ResolveValues(
            string authMode,
            string apiKey,
            string licenseKey,
            string baseUrl,
            string modelName,
            int timeoutSeconds,
            bool requireAuth,
            int minimumTimeoutSeconds = 30)
        {
            string authMode2 = ResolveEffectiveAuthMode(authMode, apiKey, licenseKey);
            int timeout = NormalizeTimeout(timeoutSeconds, minimumTimeoutSeconds);
            return ResolveCore(authMode2, apiKey, licenseKey, baseUrl, modelName, timeout, requireAuth);
        }

        /// <summary>
        /// Checks run in order: the internal unlimited build forces License; an explicit License or
        /// Free is kept; BYOK is mapped to Free; with no recognized mode, a non-blank license key
        /// gives License, else a non-blank API key gives Free, else empty. Example: mode "" with
        /// both keys set resolves to License, because the license key is checked first.
        /// </summary>
        public static string ResolveEffectiveAuthMode(string configuredMode, string apiKey, string licenseKey)
        {
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                return CommercialAuthModes.License;
            }
            string normalized = CommercialAuthModes.Normalize(configuredMode);
            if (CommercialAuthModes.IsLicense(normalized) || CommercialAuthModes.IsFree(normalized))
            {
                return normalized;
            }
            if (CommercialAuthModes.IsByok(normalized))
            {
                return CommercialAuthModes.Free;
            }
            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                return CommercialAuthModes.License;
            }
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                return CommercialAuthModes.Free;
            }
            return string.Empty;
        }

        /// <summary>
        /// True only when the mode does not normalize to one of the three names, so BYOK counts as
        /// set up; the internal unlimited build never needs setup.
        /// </summary>
        public static bool RequiresSetup(string authMode)
        {
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                return false;
            }
            return string.IsNullOrWhiteSpace(CommercialAuthModes.Normalize(authMode));
        }

        /// <summary>
        /// The floor is at least 10, the cap is 600 and non-positive input means the 120 default.
        /// With floor 30: 0 gives 120, 5 gives 30, 1000 gives 600. The floor is applied last, so a
        /// floor above 600 beats the cap.
        /// </summary>
        public static int NormalizeTimeout(int timeoutSeconds, int minimumTimeoutSeconds = 30)
        {
            int minimum = Math.Max(10, minimumTimeoutSeconds);
            int value = timeoutSeconds <= 0 ? DefaultTimeoutSeconds : timeoutSeconds;
            return Math.Max(minimum, Math.Min(600, value));
        }

        /// <summary>
        /// A null or blank base still yields the bare path "/chat/completions".
        /// </summary>
        public static string BuildChatCompletionsUrl(string baseUrl)
        {
            return NormalizeBaseUrl(baseUrl).TrimEnd('/') + "/chat/completions";
        }

        /// <summary>
        /// Trims whitespace, strips one trailing "/chat/completions" in any case, then trailing
        /// slashes, so "x/v1/chat/completions" and "x/v1/" both become "x/v1" and
        /// BuildChatCompletionsUrl appends the path once.
        /// </summary>
        public static string NormalizeBaseUrl(string baseUrl)
        {
            string text = (baseUrl ?? string.Empty).Trim();
            if (text.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - "/chat/completions".Length);
            }
            return text.TrimEnd('/');
        }

        /// <summary>
        /// The trimmed provider name is matched case-insensitively against a fixed list; any other
        /// name, including empty or Custom, falls back to the stored BaseUrl, and a null config
        /// gives an empty string.
        /// </summary>
        public static string ResolveByokBaseUrl(AppConfig config)
        {
            string provider = (config?.Provider ?? string.Empty).Trim();
            if (string.Equals(provider, "DeepSeek", StringComparison.OrdinalIgnoreCase))
            {
                return "https://api.deepseek.com";
            }
            if (string.Equals(provider, "Gemini", StringComparison.OrdinalIgnoreCase))
            {
                return "https://generativelanguage.googleapis.com/v1beta/openai";
            }
            if (string.Equals(provider, "Grok", StringComparison.OrdinalIgnoreCase))
            {
                return "https://api.x.ai/v1";
            }
            if (string.Equals(provider, "OpenRouter", StringComparison.OrdinalIgnoreCase))
            {
                return "https://openrouter.ai/api/v1";
            }
            if (string.Equals(provider, "SiliconFlow", StringComparison.OrdinalIgnoreCase))
            {
                return "https://api.siliconflow.cn/v1";
            }
            if (string.Equals(provider, "OpenAI", StringComparison.OrdinalIgnoreCase))
            {
                return "https://api.openai.com/v1";
            }
            return config?.BaseUrl ?? string.Empty;
        }

        private static LLMEndpointConfig ResolveCore(
            string authMode,
            string apiKey,
            string licenseKey,
            string baseUrl,
            string modelName,
            int timeoutSeconds,
            bool requireAuth)
        {
            // Endpoint fields come from the API key path in every mode; license mode changes only
            // AuthMode and adds the lease state.
            LLMEndpointConfig byok = BuildByokConfig(apiKey, baseUrl, modelName, timeoutSeconds, requireAuth);
            string normalizedMode = CommercialAuthModes.Normalize(authMode);
            byok.AuthMode = string.IsNullOrWhiteSpace(normalizedMode) ? CommercialAuthModes.Byok : normalizedMode;
            // A license key alone triggers lease evaluation even in Free mode; a null RuntimeState
            // is stored as empty.
            if (CommercialAuthModes.IsLicense(normalizedMode) || !string.IsNullOrWhiteSpace(licenseKey))
            {
                LicenseLeaseDecision decision = LicenseLeaseManager.Evaluate(licenseKey, false);
                byok.LicenseRuntimeState = decision.RuntimeState ?? string.Empty;
            }
            return byok;
        }

        private static LLMEndpointConfig BuildByokConfig(string apiKey, string baseUrl, string modelName, int timeoutSeconds, bool requireAuth)
        {
            string normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
            string normalizedModel = (modelName ?? string.Empty).Trim();
            // Key, base and model must all be non-blank for the endpoint to count as configured.
            bool configured = !string.IsNullOrWhiteSpace(apiKey)
                && !string.IsNullOrWhiteSpace(normalizedBaseUrl)
                && !string.IsNullOrWhiteSpace(normalizedModel);
            // With requireAuth false the result is marked configured regardless, but ErrorMessage
            // still names the missing settings.
            return new LLMEndpointConfig
            {
                AuthMode = CommercialAuthModes.Byok,
                ApiKey = apiKey ?? string.Empty,
                BaseUrl = normalizedBaseUrl,
                ModelName = normalizedModel,
                TimeoutSeconds = timeoutSeconds,
                IsConfigured = configured || !requireAuth,
                ErrorMessage = configured ? string.Empty : "AI model API settings require API key, Base URL and model."
            };
        }

        /// <summary>
        /// Used for null inputs; its timeout is the 120 default, raised to the floor if the floor
        /// is higher.
        /// </summary>
        private static LLMEndpointConfig NotConfigured(string errorMessage, int minimumTimeoutSeconds)
        {
            return new LLMEndpointConfig
            {
                AuthMode = string.Empty,
                ApiKey = string.Empty,
                BaseUrl = string.Empty,
                ModelName = string.Empty,
                TimeoutSeconds = NormalizeTimeout(0, minimumTimeoutSeconds),
                IsConfigured = false,
                ErrorMessage = errorMessage
            };
        }
    }
}
