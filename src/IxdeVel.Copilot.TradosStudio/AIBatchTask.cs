/*
 * Runs as a Trados Studio batch task that attaches an AI bilingual processor to every bilingual
 * target file it is given. OnInitializeTask runs once per run: it loads settings, applies local
 * JSON overrides and the feature policy, clears selections carried over from another project,
 * resolves the style-guide and API-profile contexts into fields, and logs the effective
 * configuration. ConfigureConverter then runs per file: it re-applies settings, checks the
 * license, runs a connectivity preflight once, fetches a cached list of at most three termbase
 * providers, and adds an AIBatchBilingualProcessor to the converter. The counters, cancellation
 * object, provider cache and preflight flags are shared across files and read again by
 * OnFileComplete, Cancel and TaskComplete.
 */
#pragma warning disable CS0618, CS1591

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.IntegrationApi;
using Sdl.ProjectAutomation.AutomaticTasks;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// The attributes register the class with Studio as an automatic task that reads and
    /// regenerates bilingual target files, with AIBatchSettings as its settings type and
    /// AIBatchSettingsUI as its settings page.
    /// </summary>
    [AutomaticTask("AIHelperPolishTask",
        "IxdeVel Copilot AI Polish",
        "Run IxdeVel Copilot AI-assisted polish/translation on bilingual target files.",
        GeneratedFileType = AutomaticTaskFileType.BilingualTarget)]
    [AutomaticTaskSupportedFileType(AutomaticTaskFileType.BilingualTarget)]
    [RequiresSettings(typeof(AIBatchSettings), typeof(AIBatchSettingsUI))]
    public class AIBatchTask : AbstractFileContentProcessingAutomaticTask
    {
        /// <summary>
        /// Every log and error text in this class is written in an English and a Chinese form and
        /// passed here to UiLanguageService.T, so when a message changes, both variants must be
        /// edited together.
        /// </summary>
        private static string L(string english, string chinese)
        {
            return UiLanguageService.T(english, chinese);
        }

        /// <summary>
        /// Raised by MarkFileProcessed once a processor is attached to a file, and reported by
        /// TaskComplete. It counts attached files, not files whose segments were actually changed.
        /// </summary>
        private int _processedFileCount = 0;
        /// <summary>
        /// Raised by MarkFileSkipped when a file is skipped for cancellation or when
        /// ConfigureConverter fails on it. Files skipped this way still reach OnFileComplete
        /// through the framework.
        /// </summary>
        private int _skippedFileCount = 0;
        /// <summary>
        /// Holds the providers found and warmed up by the first call to
        /// GetCachedTerminologyProviders. Every later file receives this same list instance.
        /// </summary>
        private List<ITerminologyProvider> _cachedTermProviders = new List<ITerminologyProvider>();
        /// <summary>
        /// Set to true after the first resolution even when no provider was found. This keeps an
        /// empty result from starting the slow reflection probing again for each file.
        /// </summary>
        private bool _termProvidersResolved = false;
        /// <summary>
        /// Set to true on the first preflight attempt, before any check runs. A failing
        /// configuration is therefore probed only once per run and not again for each file.
        /// </summary>
        private bool _modelConnectivityPreflightChecked = false;
        /// <summary>
        /// Set to true only after a successful probe. While checked is true and this is false,
        /// every later EnsureModelConnectivityPreflight call throws straight away.
        /// </summary>
        private bool _modelConnectivityPreflightPassed = false;
        /// <summary>
        /// Resolved once in OnInitializeTask and then handed unchanged to each file's processor.
        /// Empty is used when resolution fails.
        /// </summary>
        private StyleGuideRuntimeContext _styleGuideContext = StyleGuideRuntimeContext.Empty;
        /// <summary>
        /// Resolved once in OnInitializeTask. ConfigureConverter re-applies it to freshly read
        /// settings for each file, and the preflight error text summarises its overrides.
        /// </summary>
        private ApiProfileRuntimeContext _apiProfileContext = ApiProfileRuntimeContext.Empty;
        /// <summary>
        /// Caps the number of termbase providers collected across all search strategies.
        /// TryCollectProvidersViaProjectTermbaseProvider also reuses it as the cap on failed
        /// GetTermbase calls it logs per invocation.
        /// </summary>
        private const int MaxTermProvidersToLoad = 3;
        /// <summary>
        /// Shared by the preflight probe and every processor created in ConfigureConverter, so one
        /// Cancel call reaches them all. OnInitializeTask replaces it, so each run starts
        /// uncancelled.
        /// </summary>
        private BatchTaskCancellation _taskCancellation = new BatchTaskCancellation();

        public AIBatchTask()
        {
        }

        /// <summary>
        /// Subclasses override this to change the task name written into the start-of-run log line.
        /// </summary>
        protected virtual string BatchTaskDisplayName => "IxdeVel Copilot AI Polish";
        /// <summary>
        /// When a subclass returns false, OnInitializeTask leaves the FuzzyLowerBound line out of
        /// the settings log.
        /// </summary>
        protected virtual bool LogFuzzyThreshold => true;

        /// <summary>
        /// Gives derived tasks the same cancellation object that this class passes to its
        /// processors and probe.
        /// </summary>
        protected BatchTaskCancellation TaskCancellationState => _taskCancellation;

        /// <summary>
        /// Derived tasks call this to be counted in TaskComplete's processed-files total.
        /// </summary>
        protected void MarkFileProcessed()
        {
            _processedFileCount++;
        }

        /// <summary>
        /// Derived tasks call this to be counted in TaskComplete's skipped-files total.
        /// </summary>
        protected void MarkFileSkipped()
        {
            _skippedFileCount++;
        }

        /// <summary>
        /// Writes the given settings as api_config.json in the application data folder. The API key
        /// and license key pass through ProtectedSettings.Protect first, and every other value is
        /// copied as it is. A null settings object does nothing, and any directory, serialization
        /// or write failure is caught and dropped, so the caller is never interrupted.
        /// </summary>
        private static void PersistSettingsToLocalJson(AIBatchSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                string configPath = ProductBranding.GetAppDataPath("api_config.json");
                string directory = Path.GetDirectoryName(configPath);
                // File.WriteAllText does not create missing folders, so the parent directory is
                // created first. A path with no directory part skips this step.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var localConfig = new ApiLocalConfig
                {
                    AuthMode = settings.AuthMode,
                    ApiKey = ProtectedSettings.Protect(settings.ApiKey),
                    LicenseKey = ProtectedSettings.Protect(settings.LicenseKey),
                    BaseUrl = settings.BaseUrl,
                    ModelName = settings.ModelName,
                    OverrideApiKey = settings.ApiProfileOverrideApiKey,
                    OverrideBaseUrl = settings.ApiProfileOverrideBaseUrl,
                    OverrideModelName = settings.ApiProfileOverrideModelName,
                    OverrideRequestTimeoutSeconds = settings.ApiProfileOverrideRequestTimeoutSeconds,
                    PromptTier1 = settings.PromptTier1,
                    PromptTier2 = settings.PromptTier2,
                    PromptTier3 = settings.PromptTier3,
                    InputTokenPrice = settings.InputTokenPrice,
                    OutputTokenPrice = settings.OutputTokenPrice,
                    InputCacheHitTokenPrice = settings.InputCacheHitTokenPrice,
                    ProcessLocked = settings.ProcessLocked,
                    ProcessDraft = settings.ProcessDraft,
                    ProcessStatusUnspecified = settings.ProcessStatusUnspecified,
                    ProcessStatusDraft = settings.ProcessStatusDraft,
                    ProcessStatusTranslated = settings.ProcessStatusTranslated,
                    ProcessStatusRejectedTranslation = settings.ProcessStatusRejectedTranslation,
                    ProcessStatusApprovedTranslation = settings.ProcessStatusApprovedTranslation,
                    ProcessStatusRejectedSignOff = settings.ProcessStatusRejectedSignOff,
                    ProcessStatusApprovedSignOff = settings.ProcessStatusApprovedSignOff,
                    FilterHundredPercent = settings.FilterHundredPercent,
                    FilterContextMatch = settings.FilterContextMatch,
                    KeepConfirmationLevel = settings.KeepConfirmationLevel,
                    FuzzyLowerBound = settings.FuzzyLowerBound,
                    UseDocStructure = settings.UseDocStructure,
                    UseContext = settings.UseContext,
                    UseTermbase = settings.UseTermbase,
                    UseTranslationMemory = settings.UseTranslationMemory,
                    EnableTokenTracking = settings.EnableTokenTracking,
                    TokenBudgetLimit = settings.TokenBudgetLimit,
                    TokenBudgetStrategy = settings.TokenBudgetStrategy,
                    RequestTimeoutSeconds = settings.RequestTimeoutSeconds,
                    OverwriteOrigin = settings.OverwriteOrigin,
                    CustomOriginName = settings.CustomOriginName,
                    SelectedStyleGuideClientId = settings.SelectedStyleGuideClientId,
                    SelectedStyleGuideVersion = settings.SelectedStyleGuideVersion,
                    StyleGuideSelectionSource = settings.StyleGuideSelectionSource,
                    StyleGuideLastProjectName = settings.StyleGuideLastProjectName,
                    SelectedApiProfileId = settings.SelectedApiProfileId,
                    ApiProfileSelectionSource = settings.ApiProfileSelectionSource,
                    ApiProfileLastProjectName = settings.ApiProfileLastProjectName
                };

                // Serialized with Json.NET's default settings, and the whole file is replaced, so
                // fields absent from ApiLocalConfig are not kept.
                var json = JsonConvert.SerializeObject(localConfig);
                File.WriteAllText(configPath, json, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs once before any file is configured. Settings are changed step by step here: local
        /// JSON overrides, then the feature policy, then project normalization, then the style
        /// guide, then the API profile. Each later step overwrites what the earlier ones set, so
        /// changing this order changes which source wins for a field.
        /// </summary>
        protected override void OnInitializeTask()
        {
            base.OnInitializeTask();
            // A new cancellation object ensures that a cancel request from an earlier run on this
            // task instance does not stop this one.
            _taskCancellation = new BatchTaskCancellation();
            LocalLogger.BeginBatchLog();

            var settings = GetSetting<AIBatchSettings>();
            // The feature policy is applied after the local JSON overrides, so whatever it sets is
            // not replaced by the local file.
            settings.ApplyLocalJsonOverrides();
            FeaturePolicy featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(settings);
            featurePolicy.ApplyToBatchSettings(settings);
            // These defaults stay in place when there is no project or no project info. The
            // localized name also ends up stamped as the last project name below.
            string projectName = L("Unknown project", "未知项目");
            string projectId = "unknown";

            if (Project != null)
            {
                var projectInfo = Project.GetProjectInfo();
                projectName = projectInfo?.Name ?? projectName;
                projectId = projectInfo?.Id.ToString() ?? projectId;
            }

            // Normalization must run before both Resolve calls. Otherwise a manual selection left
            // over from another project would be fed into resolution and chosen again.
            NormalizeProjectScopedSelections(settings, projectName);
            _styleGuideContext = ResolveStyleGuideContext(settings, projectName);
            // The resolved selection is written back and stamped with the current project name. On
            // a later pass, NormalizeProjectScopedSelections compares against this stamp to detect
            // that the project has changed.
            settings.SelectedStyleGuideClientId = _styleGuideContext.ClientId;
            settings.SelectedStyleGuideVersion = _styleGuideContext.Version;
            settings.StyleGuideSelectionSource = _styleGuideContext.Source;
            settings.StyleGuideLastProjectName = projectName;
            // The profile's key, base URL, model and timeout replace the settings values only
            // where the matching override flag is off. The values logged below are therefore the
            // effective ones.
            _apiProfileContext = ResolveApiProfileContext(settings, projectName);
            ApplyApiProfileContextToSettings(settings, _apiProfileContext);
            settings.SelectedApiProfileId = _apiProfileContext.ProfileId;
            settings.ApiProfileSelectionSource = _apiProfileContext.Source;
            settings.ApiProfileLastProjectName = projectName;
            LocalLogger.AppendBatchLog("========================================");
            // Logs the plugin's file location and last-write time, so a log can be matched to the
            // installed build.
            LocalLogger.AppendBatchLog($"[Plugin] Assembly={System.Reflection.Assembly.GetExecutingAssembly().Location}, Built={System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location):yyyy-MM-dd HH:mm:ss}");
            LocalLogger.AppendBatchLog(L($"[Batch] {BatchTaskDisplayName} task started", $"[Batch] {BatchTaskDisplayName} 任务启动"));
            LocalLogger.AppendBatchLog($"[FeaturePolicy] {featurePolicy.BuildPolicySummary()}");
            LocalLogger.AppendBatchLog(L($"  - Process locked segments: {settings.ProcessLocked}", $"  - 处理锁定句段: {settings.ProcessLocked}"));
            LocalLogger.AppendBatchLog(L($"  - Confirmation status scope (checked = process): {settings.GetSelectedConfirmationStatusesText()}", $"  - 处理确认状态(勾选=处理): {settings.GetSelectedConfirmationStatusesText()}"));
            LocalLogger.AppendBatchLog(L($"  - Skip 100% matches (checked = skip): {settings.FilterHundredPercent}", $"  - 跳过 100% 匹配(勾选=跳过): {settings.FilterHundredPercent}"));
            LocalLogger.AppendBatchLog(L($"  - Skip CM matches (checked = skip): {settings.FilterContextMatch}", $"  - 跳过 CM 匹配(勾选=跳过): {settings.FilterContextMatch}"));
            LocalLogger.AppendBatchLog(L($"  - Keep segment status unchanged: {settings.KeepConfirmationLevel}", $"  - 句段状态保持不变: {settings.KeepConfirmationLevel}"));
            if (LogFuzzyThreshold)
            {
                LocalLogger.AppendBatchLog($"  - FuzzyLowerBound: {settings.FuzzyLowerBound}%");
            }
            LocalLogger.AppendBatchLog($"  - UseDocStructure: {settings.UseDocStructure}");
            LocalLogger.AppendBatchLog($"  - UseContext: {settings.UseContext}");
            LocalLogger.AppendBatchLog($"  - UseTermbase: {settings.UseTermbase}");
            LocalLogger.AppendBatchLog($"  - UseTranslationMemory: {settings.UseTranslationMemory}");
            LocalLogger.AppendBatchLog($"  - EnableTokenTracking: {settings.EnableTokenTracking}");
            LocalLogger.AppendBatchLog($"  - TokenBudgetLimit: {settings.TokenBudgetLimit}");
            LocalLogger.AppendBatchLog($"  - InputTokenPrice: ${settings.InputTokenPrice:F2}/M");
            LocalLogger.AppendBatchLog($"  - InputCacheHitTokenPrice: ${settings.InputCacheHitTokenPrice:F3}/M");
            LocalLogger.AppendBatchLog($"  - OutputTokenPrice: ${settings.OutputTokenPrice:F2}/M");
            LocalLogger.AppendBatchLog($"  - API BaseUrl: {settings.BaseUrl}");
            LocalLogger.AppendBatchLog($"  - ModelName: {settings.ModelName}");
            LocalLogger.AppendBatchLog($"  - RequestTimeoutSeconds: {settings.RequestTimeoutSeconds}");
            // Only whether an API key is present is logged, never the key itself.
            LocalLogger.AppendBatchLog(L($"  - ApiKey: {(string.IsNullOrEmpty(settings.ApiKey) ? "not configured" : "configured (***)")}", $"  - ApiKey: {(string.IsNullOrEmpty(settings.ApiKey) ? "未配置" : "已配置 (***)")}"));
            // Blank context values appear as N/A, so a missing style guide or profile is visible
            // in the log and not shown as an empty field.
            LocalLogger.AppendBatchLog($"[StyleGuide] Profile={FormatStyleGuideValue(_styleGuideContext.ProfileName)} Version={FormatStyleGuideValue(_styleGuideContext.Version)} Hash={FormatStyleGuideValue(_styleGuideContext.Hash)} SelectionSource={FormatStyleGuideValue(_styleGuideContext.Source)} Rule={FormatStyleGuideValue(_styleGuideContext.MatchedRule)}");
            LocalLogger.AppendBatchLog($"[ApiProfile] Profile={FormatApiProfileValue(_apiProfileContext.ProfileName)} SelectionSource={FormatApiProfileValue(_apiProfileContext.Source)} Rule={FormatApiProfileValue(_apiProfileContext.MatchedRule)} ProfileModel={FormatApiProfileValue(_apiProfileContext.ModelName)} EffectiveModel={FormatApiProfileValue(settings.ModelName)} Overrides={BuildApiProfileOverrideSummary(settings, _apiProfileContext)}");

            if (Project != null)
            {
                LocalLogger.AppendBatchLog(L($"[Batch] Project: {projectName} ({projectId})", $"[Batch] 项目：{projectName} ({projectId})"));
            }
        }

        /// <summary>
        /// Clears project-scoped choices that were made for a different project. Example: with
        /// source "Manual", last project "Alpha" and current project "Beta", the style guide and
        /// API profile selections fall back to Auto with empty IDs. With last project " alpha " and
        /// current "Alpha" there is no mismatch, because names are trimmed and compared
        /// case-insensitively. A blank last-project name never counts as a mismatch.
        /// </summary>
        private static void NormalizeProjectScopedSelections(AIBatchSettings settings, string projectName)
        {
            if (settings == null)
            {
                return;
            }

            if (IsManualSelectionFromAnotherProject(settings.StyleGuideSelectionSource, settings.StyleGuideLastProjectName, projectName))
            {
                LocalLogger.AppendBatchLog(L($"[StyleGuide] Ignored manual selection from another project: LastProject={settings.StyleGuideLastProjectName}, CurrentProject={projectName}; using Auto.", $"[StyleGuide] 忽略旧项目手动选择：LastProject={settings.StyleGuideLastProjectName}, CurrentProject={projectName}，改用 Auto。"));
                settings.StyleGuideSelectionSource = "Auto";
                settings.SelectedStyleGuideClientId = string.Empty;
                settings.SelectedStyleGuideVersion = string.Empty;
            }

            if (IsManualSelectionFromAnotherProject(settings.ApiProfileSelectionSource, settings.ApiProfileLastProjectName, projectName))
            {
                LocalLogger.AppendBatchLog(L($"[ApiProfile] Ignored manual selection from another project: LastProject={settings.ApiProfileLastProjectName}, CurrentProject={projectName}; using Auto.", $"[ApiProfile] 忽略旧项目手动选择：LastProject={settings.ApiProfileLastProjectName}, CurrentProject={projectName}，改用 Auto。"));
                settings.ApiProfileSelectionSource = "Auto";
                settings.SelectedApiProfileId = string.Empty;
                // The override flags belonged to the discarded manual profile, so they are cleared
                // along with it.
                ResetApiProfileOverrides(settings);
            }

            // This check also covers the Auto source. Override flags stamped with another
            // project's name are dropped even when no manual profile was chosen.
            if (HasProjectMismatch(settings.ApiProfileLastProjectName, projectName)
                && (settings.ApiProfileOverrideApiKey || settings.ApiProfileOverrideBaseUrl || settings.ApiProfileOverrideModelName || settings.ApiProfileOverrideRequestTimeoutSeconds))
            {
                LocalLogger.AppendBatchLog(L($"[ApiProfile] Ignored API override parameters from another project: LastProject={settings.ApiProfileLastProjectName}, CurrentProject={projectName}.", $"[ApiProfile] 忽略旧项目 API 覆盖参数：LastProject={settings.ApiProfileLastProjectName}, CurrentProject={projectName}。"));
                ResetApiProfileOverrides(settings);
            }
        }

        /// <summary>
        /// The match on "Manual" is case-insensitive. Any other source, including blank, returns
        /// false.
        /// </summary>
        private static bool IsManualSelectionFromAnotherProject(string source, string lastProjectName, string currentProjectName)
        {
            return string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase)
                && HasProjectMismatch(lastProjectName, currentProjectName);
        }

        /// <summary>
        /// Returns false when either name is blank, so a first run or an unnamed project keeps its
        /// stored selections.
        /// </summary>
        private static bool HasProjectMismatch(string lastProjectName, string currentProjectName)
        {
            return !string.IsNullOrWhiteSpace(lastProjectName)
                && !string.IsNullOrWhiteSpace(currentProjectName)
                && !string.Equals(lastProjectName.Trim(), currentProjectName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns off all four override flags. ApplyApiProfileContextToSettings then lets the
        /// profile supply each of those values again.
        /// </summary>
        private static void ResetApiProfileOverrides(AIBatchSettings settings)
        {
            settings.ApiProfileOverrideApiKey = false;
            settings.ApiProfileOverrideBaseUrl = false;
            settings.ApiProfileOverrideModelName = false;
            settings.ApiProfileOverrideRequestTimeoutSeconds = false;
        }

        /// <summary>
        /// Loads or creates the style-guide store and resolves a context for this project from the
        /// stored client ID and selection source. Any exception is logged, and Empty is returned,
        /// so the run continues without a resolved style guide.
        /// </summary>
        private static StyleGuideRuntimeContext ResolveStyleGuideContext(AIBatchSettings settings, string projectName)
        {
            try
            {
                return StyleGuideManager.ResolveRuntimeContext(
                    StyleGuideManager.LoadOrInitialize(),
                    projectName,
                    string.Empty,
                    settings.SelectedStyleGuideClientId,
                    settings.StyleGuideSelectionSource);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L($"[StyleGuide] Failed to parse configuration; falling back to empty context. Error={ex.Message}", $"[StyleGuide] 解析失败，回退为空。Error={ex.Message}"));
                return StyleGuideRuntimeContext.Empty;
            }
        }

        /// <summary>
        /// Does the same for API profiles, based on the stored profile ID and source. A load or
        /// parse failure is logged and gives Empty, in which case the plain settings values stay in
        /// effect.
        /// </summary>
        private static ApiProfileRuntimeContext ResolveApiProfileContext(AIBatchSettings settings, string projectName)
        {
            try
            {
                return ApiProfileManager.ResolveRuntimeContext(
                    ApiProfileManager.LoadOrInitialize(),
                    projectName,
                    string.Empty,
                    settings.SelectedApiProfileId,
                    settings.ApiProfileSelectionSource);
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L($"[ApiProfile] Failed to parse configuration; falling back to empty context. Error={ex.Message}", $"[ApiProfile] 解析失败，回退为空。Error={ex.Message}"));
                return ApiProfileRuntimeContext.Empty;
            }
        }

        /// <summary>
        /// Copies profile values into settings field by field. A field is copied only when its
        /// override flag is off and the profile supplies a non-blank value. A null or profile-less
        /// context changes nothing. The timeout goes through ApiProfileManager.NormalizeTimeout and
        /// is applied only when the result is positive.
        /// </summary>
        private static void ApplyApiProfileContextToSettings(AIBatchSettings settings, ApiProfileRuntimeContext context)
        {
            if (settings == null || context == null || !context.HasProfile || context.Profile == null)
            {
                return;
            }

            if (!settings.ApiProfileOverrideApiKey && !string.IsNullOrWhiteSpace(context.ApiKey))
            {
                settings.ApiKey = context.ApiKey;
            }
            if (!settings.ApiProfileOverrideBaseUrl && !string.IsNullOrWhiteSpace(context.BaseUrl))
            {
                settings.BaseUrl = context.BaseUrl;
            }
            if (!settings.ApiProfileOverrideModelName && !string.IsNullOrWhiteSpace(context.ModelName))
            {
                settings.ModelName = context.ModelName;
            }
            if (!settings.ApiProfileOverrideRequestTimeoutSeconds && context.RequestTimeoutSeconds != null)
            {
                int timeout = ApiProfileManager.NormalizeTimeout(context.RequestTimeoutSeconds.Value);
                if (timeout > 0)
                {
                    settings.RequestTimeoutSeconds = timeout;
                }
            }
        }

        /// <summary>
        /// Lists only the overrides that actually displaced a profile value. Example: the ApiKey
        /// and ModelName overrides are on, and the profile has a key but no model; the result is
        /// "ApiKey", because the model override replaced nothing. With no entries, or with no
        /// profile, the result is "None".
        /// </summary>
        private static string BuildApiProfileOverrideSummary(AIBatchSettings settings, ApiProfileRuntimeContext context)
        {
            if (settings == null || context == null || !context.HasProfile)
            {
                return "None";
            }

            List<string> overrides = new List<string>();
            if (settings.ApiProfileOverrideApiKey && !string.IsNullOrWhiteSpace(context.ApiKey))
            {
                overrides.Add("ApiKey");
            }
            if (settings.ApiProfileOverrideBaseUrl && !string.IsNullOrWhiteSpace(context.BaseUrl))
            {
                overrides.Add("BaseUrl");
            }
            if (settings.ApiProfileOverrideModelName && !string.IsNullOrWhiteSpace(context.ModelName))
            {
                overrides.Add("ModelName");
            }
            if (settings.ApiProfileOverrideRequestTimeoutSeconds && context.RequestTimeoutSeconds != null)
            {
                overrides.Add("Timeout");
            }

            return overrides.Count == 0 ? "None" : string.Join("/", overrides);
        }

        /// <summary>
        /// Trims the value for the log, and returns N/A for blank values.
        /// </summary>
        private static string FormatStyleGuideValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
        }

        /// <summary>
        /// Same formatting as FormatStyleGuideValue, applied to API-profile log fields.
        /// </summary>
        private static string FormatApiProfileValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
        }

        /// <summary>
        /// Sends one small model request per run before any file is processed, and throws when it
        /// fails. ConfigureConverter rethrows any exception whose message contains "API preflight
        /// failed", so every throw here keeps that phrase. If the wording is changed, a preflight
        /// failure will no longer stop the task.
        /// </summary>
        protected void EnsureModelConnectivityPreflight(AIBatchSettings settings, string productName, int minimumTimeoutSeconds)
        {
            string effectiveProductName = string.IsNullOrWhiteSpace(productName)
                ? "AI batch task"
                : productName.Trim();

            if (_modelConnectivityPreflightChecked)
            {
                if (!_modelConnectivityPreflightPassed)
                {
                    // Repeats the earlier failure for every following file without sending a new
                    // request.
                    throw new Exception(effectiveProductName + " API preflight failed previously in this run.");
                }

                return;
            }

            // The flag is set before the null and configuration checks, so those failures also
            // count as a failed preflight for the rest of the run.
            _modelConnectivityPreflightChecked = true;

            if (settings == null)
            {
                throw new Exception(effectiveProductName + " API preflight failed: settings is null.");
            }

            // The endpoint is resolved with the caller's minimum timeout. A missing or
            // unconfigured result fails with the resolver's own message, or with a generic one
            // when none is given.
            LLMEndpointConfig config = CommercialAuthResolver.Resolve(settings, true, minimumTimeoutSeconds);
            if (config == null || !config.IsConfigured)
            {
                throw new Exception(effectiveProductName + " API preflight failed: " + (config?.ErrorMessage ?? "access or model API settings are incomplete."));
            }

            // Clamps the probe timeout to 10 to 30 seconds. A 120-second setting probes with 30, a
            // 5-second setting with 10, and 20 stays 20.
            int probeTimeout = Math.Min(30, Math.Max(10, config.TimeoutSeconds));
            LocalLogger.AppendBatchLog("[" + effectiveProductName + "] API preflight: verifying endpoint, key and model with a tiny request.");

            LLMApiClient client = new LLMApiClient(config.ApiKey, config.BaseUrl, config.ModelName, probeTimeout);
            // Blocks on the async probe. The task's token is passed in, so Cancel can end a probe
            // that is still waiting.
            LLMResponse response = client.SendConnectivityProbeAsync(_taskCancellation != null ? _taskCancellation.Token : CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            if (response == null || !response.IsSuccess)
            {
                string error = response?.ErrorMessage ?? "No response";
                string profileId = string.IsNullOrWhiteSpace(settings.SelectedApiProfileId) ? "N/A" : settings.SelectedApiProfileId;
                string source = string.IsNullOrWhiteSpace(settings.ApiProfileSelectionSource) ? "Auto" : settings.ApiProfileSelectionSource;
                // The failure message names the auth mode, base URL, model, profile, selection
                // source and overrides, but not the API key.
                throw new Exception(effectiveProductName + " API preflight failed: " + error
                    + " | Auth=" + config.AuthMode
                    + " | BaseUrl=" + config.BaseUrl
                    + " | Model=" + config.ModelName
                    + " | Profile=" + profileId
                    + " | Source=" + source
                    + " | Overrides=" + BuildApiProfileOverrideSummary(settings, _apiProfileContext));
            }

            _modelConnectivityPreflightPassed = true;
            LocalLogger.AppendBatchLog("[" + effectiveProductName + "] API preflight passed: Auth=" + config.AuthMode + ", BaseUrl=" + config.BaseUrl + ", Model=" + config.ModelName + ", max_tokens=4");
        }

        /// <summary>
        /// Retrieve termbase providers (with deep search fallback)
        /// </summary>
        private List<ITerminologyProvider> GetTerminologyProviders()
        {
            List<ITerminologyProvider> providers = new List<ITerminologyProvider>();

            try
            {
                var project = Project;
                if (project == null)
                {
                    return providers;
                }

                TryGetProvidersViaOfficialProjectApi(project, providers);
                if (providers.Count == 0)
                {
                    // Looks only at the project's own properties and fields, and matches type or
                    // interface names by substring.
                    var projectConfig = FindObjectByTypeName(project, new string[] { "IProjectConfiguration", "ProjectConfiguration" });
                    if (projectConfig != null)
                    {
                        LocalLogger.AppendBatchLog(L($"[TB] Found ProjectConfiguration: {projectConfig.GetType().FullName}", $"[TB] 找到 ProjectConfiguration: {projectConfig.GetType().FullName}"));

                        var termbaseConfig = GetPropertyOrField(projectConfig, "TermbaseConfiguration");
                        if (termbaseConfig != null)
                        {
                            LocalLogger.AppendBatchLog(L($"[TB] Found TermbaseConfiguration: {termbaseConfig.GetType().FullName}", $"[TB] 找到 TermbaseConfiguration: {termbaseConfig.GetType().FullName}"));

                            var termbasesProvider = GetPropertyOrField(termbaseConfig, "TermbasesProvider");
                            if (termbasesProvider != null)
                            {
                                LocalLogger.AppendBatchLog(L($"[TB] Found TermbasesProvider: {termbasesProvider.GetType().FullName}", $"[TB] 找到 TermbasesProvider: {termbasesProvider.GetType().FullName}"));
                                TryCollectProvidersViaProjectTermbaseProvider(termbasesProvider, termbaseConfig, providers, "[TB]");
                            }
                        }
                    }
                }

                if (providers.Count == 0)
                {
                    LocalLogger.AppendBatchLog(L("[TB] Strategy 1 did not retrieve a termbase; trying deep search...", "[TB] 策略1未获取到术语库，尝试深度搜索..."));
                    // The list is replaced here and not merged, which is fine because this runs
                    // only when the list is empty.
                    providers = DeepSearchTerminologyProviders(project);
                }

                if (providers.Count == 0)
                {
                    LocalLogger.AppendBatchLog(L($"[TB] Could not retrieve a termbase provider. Project runtime type: {project.GetType().FullName}", $"[TB] 未能获取术语库提供者，项目运行时类型: {project.GetType().FullName}"));
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L($"[TB] Failed to retrieve termbases: {ex.Message}", $"[TB] 获取术语库异常: {ex.Message}"));
            }

            return providers;
        }

        /// <summary>
        /// Collects providers from a termbase-provider object in three stages, stopping once the
        /// cap is reached: its default termbase, its Termbases member, and finally a GetTermbase
        /// call for each termbase descriptor. For each descriptor, the one-parameter GetTermbase
        /// overloads are tried in turn until one adds a provider. Call failures are caught, and
        /// only the first few are logged.
        /// </summary>
        private void TryCollectProvidersViaProjectTermbaseProvider(object tbProvider, object tbConfig, List<ITerminologyProvider> providers, string logPrefix)
        {
            if (tbProvider == null || providers == null)
            {
                return;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            try
            {
                // Only a parameterless GetDefaultTermbase is looked up. An overload with
                // parameters is ignored.
                var defaultTbMethod = tbProvider.GetType().GetMethod("GetDefaultTermbase", flags, null, Type.EmptyTypes, null);
                if (defaultTbMethod != null)
                {
                    var defaultTbResult = defaultTbMethod.Invoke(tbProvider, null);
                    ITerminologyProvider defaultTb = defaultTbResult as ITerminologyProvider;
                    TryAddProvidersFromResult(defaultTbResult, providers, logPrefix + " Default");
                    if (defaultTb != null)
                    {
                        LocalLogger.AppendBatchLog(L($"{logPrefix} Retrieved default termbase: {defaultTb.Name}", $"{logPrefix} 获取默认术语库: {defaultTb.Name}"));
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L($"{logPrefix} GetDefaultTermbase exception: {ex.Message}", $"{logPrefix} GetDefaultTermbase 异常: {ex.Message}"));
            }

            if (providers.Count >= MaxTermProvidersToLoad)
            {
                return;
            }

            var termbasesValue = GetPropertyOrField(tbProvider, "Termbases");
            TryAddProvidersFromResult(termbasesValue, providers, logPrefix + " Termbases");
            if (providers.Count >= MaxTermProvidersToLoad)
            {
                return;
            }

            // The configuration's Termbases collection is preferred, and the provider's own is the
            // fallback. Non-enumerable values count as missing.
            var configTermbases = (GetPropertyOrField(tbConfig, "Termbases") as IEnumerable) ??
                                  (GetPropertyOrField(tbProvider, "Termbases") as IEnumerable);
            if (configTermbases == null)
            {
                LocalLogger.AppendBatchLog(L($"{logPrefix} Termbases collection was not found; cannot call GetTermbase for each item.", $"{logPrefix} 未找到 Termbases 集合，无法逐个调用 GetTermbase"));
                return;
            }

            // Takes every one-parameter overload named GetTermbase, public or not, in the order
            // reflection returns them. That order decides which argument type is tried first.
            var getTermbaseMethods = tbProvider.GetType().GetMethods(flags)
                .Where(m => m.Name == "GetTermbase" && m.GetParameters().Length == 1)
                .ToList();

            if (getTermbaseMethods.Count == 0)
            {
                LocalLogger.AppendBatchLog(L($"{logPrefix} No callable GetTermbase(...) method was found.", $"{logPrefix} 未找到可调用的 GetTermbase(...) 方法"));
                return;
            }

            int diagnostics = 0;
            foreach (var termbaseDescriptor in configTermbases)
            {
                if (providers.Count >= MaxTermProvidersToLoad)
                {
                    break;
                }

                bool loadedForDescriptor = false;
                foreach (var method in getTermbaseMethods)
                {
                    if (providers.Count >= MaxTermProvidersToLoad || loadedForDescriptor)
                    {
                        break;
                    }

                    var parameterType = method.GetParameters()[0].ParameterType;
                    var termbaseArgument = BuildGetTermbaseArgument(termbaseDescriptor, parameterType);
                    // Reflection would turn a null argument into the type's default, such as
                    // Guid.Empty or 0. Those overloads are skipped when no value could be derived,
                    // and are not called with a meaningless ID.
                    if (termbaseArgument == null && parameterType.IsValueType)
                    {
                        continue;
                    }

                    try
                    {
                        var beforeCount = providers.Count;
                        var result = method.Invoke(tbProvider, new object[] { termbaseArgument });
                        TryAddProvidersFromResult(result, providers, logPrefix + " " + method.Name);
                        // A descriptor counts as loaded only when the call actually added a new
                        // provider. A duplicate or empty result lets the next overload be tried.
                        if (providers.Count > beforeCount)
                        {
                            loadedForDescriptor = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The provider cap doubles here as a log limit, so at most three call
                        // failures are logged per invocation.
                        if (diagnostics < MaxTermProvidersToLoad)
                        {
                            var argText = termbaseArgument == null ? "null" : termbaseArgument.ToString();
                            LocalLogger.AppendBatchLog(L($"{logPrefix} GetTermbase call failed: {method.Name}({argText}) -> {ex.Message}", $"{logPrefix} GetTermbase 调用失败: {method.Name}({argText}) -> {ex.Message}"));
                            diagnostics++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts whatever a termbase API returned: a provider, a wrapper object exposing one, a
        /// collection of either, or an object with a Termbases, Providers or Items collection.
        /// Strings are left out of enumeration because they would yield characters. All these
        /// shapes are checked in turn, and duplicates are dropped by AddTermProviderIfNew.
        /// </summary>
        private void TryAddProvidersFromResult(object result, List<ITerminologyProvider> providers, string logPrefix)
        {
            if (result == null || providers == null)
            {
                return;
            }

            if (TryAddProviderFromCandidate(result, providers, logPrefix))
            {
                return;
            }

            IEnumerable enumerable = result as IEnumerable;
            if (enumerable != null && !(result is string))
            {
                foreach (var item in enumerable)
                {
                    if (providers.Count >= MaxTermProvidersToLoad)
                    {
                        break;
                    }

                    TryAddProviderFromCandidate(item, providers, logPrefix);
                }
            }

            string[] memberNames = new[] { "Termbases", "Providers", "Items" };
            foreach (var memberName in memberNames)
            {
                if (providers.Count >= MaxTermProvidersToLoad)
                {
                    break;
                }

                var value = GetPropertyOrField(result, memberName) as IEnumerable;
                if (value == null)
                {
                    continue;
                }

                foreach (var item in value)
                {
                    if (providers.Count >= MaxTermProvidersToLoad)
                    {
                        break;
                    }

                    TryAddProviderFromCandidate(item, providers, logPrefix);
                }
            }
        }

        /// <summary>
        /// Returns true once a provider is found, directly or through the first non-null member in
        /// the list below, even when that provider was already collected. Only the first matching
        /// member is used.
        /// </summary>
        private bool TryAddProviderFromCandidate(object candidate, List<ITerminologyProvider> providers, string logPrefix)
        {
            if (candidate == null || providers == null)
            {
                return false;
            }

            if (candidate is ITerminologyProvider directProvider)
            {
                AddTermProviderIfNew(directProvider, providers, logPrefix);
                return true;
            }

            string[] memberNames = new[]
            {
                "TerminologyProvider",
                "Provider",
                "DefaultProvider",
                "InnerProvider",
                "Termbase",
                "ProjectTermbase"
            };

            foreach (var memberName in memberNames)
            {
                var value = GetPropertyOrField(candidate, memberName) as ITerminologyProvider;
                if (value == null)
                {
                    continue;
                }

                AddTermProviderIfNew(value, providers, logPrefix);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks for duplicates with List.Contains, so it uses the provider's Equals. The cap is
        /// not checked here; callers check it. The name is read inside a try because a provider's
        /// Name getter may throw, and that must not undo the add that has already happened.
        /// </summary>
        private static void AddTermProviderIfNew(ITerminologyProvider provider, List<ITerminologyProvider> providers, string logPrefix)
        {
            if (provider == null || providers == null || providers.Contains(provider))
            {
                return;
            }

            providers.Add(provider);
            string providerName = "(unknown)";
            try
            {
                providerName = string.IsNullOrWhiteSpace(provider.Name) ? "(empty-name)" : provider.Name;
            }
            catch
            {
            }
            LocalLogger.AppendBatchLog(L($"{logPrefix} Retrieved termbase: {providerName}", $"{logPrefix} 获取术语库: {providerName}"));
        }

        /// <summary>
        /// Turns a termbase descriptor into an argument for a GetTermbase overload. A descriptor
        /// that already fits the parameter type is passed as it is. A string parameter gets the
        /// Name, or else ToString(). A Uri parameter gets the first absolute URI built from the
        /// descriptor's raw values. Guid and int parameters get the first member value that parses.
        /// Any other type, or a failure, returns null.
        /// </summary>
        private static object BuildGetTermbaseArgument(object termbaseDescriptor, Type parameterType)
        {
            if (parameterType == null)
            {
                return null;
            }

            if (termbaseDescriptor != null && parameterType.IsInstanceOfType(termbaseDescriptor))
            {
                return termbaseDescriptor;
            }

            // A null descriptor gives a null name, because GetPropertyOrField returns null for a
            // null object.
            var nameValue = GetPropertyOrField(termbaseDescriptor, "Name") as string;
            if (parameterType == typeof(string))
            {
                if (!string.IsNullOrWhiteSpace(nameValue))
                {
                    return nameValue;
                }

                return termbaseDescriptor == null ? null : termbaseDescriptor.ToString();
            }

            if (parameterType == typeof(Uri))
            {
                foreach (var raw in CollectRawTermbaseCandidates(termbaseDescriptor))
                {
                    foreach (var possible in ExpandPossibleTermbaseUriRawValues(raw))
                    {
                        if (Uri.TryCreate(possible, UriKind.Absolute, out var uri))
                        {
                            return uri;
                        }
                    }
                }
            }

            if (parameterType == typeof(Guid))
            {
                // Members are tried in the listed order. For example, an Id that does not parse as
                // a Guid falls through to TermbaseId.
                string[] members = new[] { "Id", "TermbaseId", "UniqueId", "Guid" };
                foreach (var member in members)
                {
                    Guid parsedGuid;
                    if (Guid.TryParse(GetPropertyOrField(termbaseDescriptor, member)?.ToString(), out parsedGuid))
                    {
                        return parsedGuid;
                    }
                }
            }

            if (parameterType == typeof(int))
            {
                string[] members = new[] { "Id", "TermbaseId", "Index" };
                foreach (var member in members)
                {
                    int parsedInt;
                    if (int.TryParse(GetPropertyOrField(termbaseDescriptor, member)?.ToString(), out parsedInt))
                    {
                        return parsedInt;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gathers every non-blank string that might locate a termbase: the Name, then the listed
        /// path and URI members as text, then the values extracted from a SettingsXML string. The
        /// order matters because BuildGetTermbaseArgument uses the first value that becomes an
        /// absolute URI.
        /// </summary>
        private static IEnumerable<string> CollectRawTermbaseCandidates(object termbaseDescriptor)
        {
            List<string> candidates = new List<string>();
            if (termbaseDescriptor == null)
            {
                return candidates;
            }

            var name = GetPropertyOrField(termbaseDescriptor, "Name") as string;
            if (!string.IsNullOrWhiteSpace(name))
            {
                candidates.Add(name);
            }

            string[] directMembers = new[]
            {
                "Path",
                "FilePath",
                "Location",
                "Uri",
                "ProviderUri",
                "TermbaseUri",
                "ServerUri"
            };

            foreach (var member in directMembers)
            {
                var value = GetPropertyOrField(termbaseDescriptor, member)?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    candidates.Add(value);
                }
            }

            var settingsXml = GetPropertyOrField(termbaseDescriptor, "SettingsXML") as string;
            if (!string.IsNullOrWhiteSpace(settingsXml))
            {
                candidates.AddRange(ExtractUriCandidatesFromSettingsXml(settingsXml));
            }

            return candidates;
        }

        /// <summary>
        /// Uses the project's own termbase configuration. It logs each configured item, then
        /// returns when none is enabled, which leaves the caller to try its fallback strategies.
        /// Next it tries the configuration's TermbasesProvider member. Only if that yields nothing
        /// does it build URI candidates from the enabled termbases and ask
        /// TerminologyProviderManager to open each one. Candidates are deduplicated by AbsoluteUri,
        /// ignoring case.
        /// </summary>
        private void TryGetProvidersViaOfficialProjectApi(IProject project, List<ITerminologyProvider> providers)
        {
            try
            {
                TermbaseConfiguration termbaseConfiguration = GetProjectTermbaseConfiguration(project);
                if (termbaseConfiguration == null)
                {
                    LocalLogger.AppendBatchLog(L("[TB] Project API did not return termbase configuration (GetTermbaseConfiguration=null).", "[TB] Project API 未返回术语库配置（GetTermbaseConfiguration=null）"));
                    return;
                }

                // A null Termbases collection is treated as empty, so the counts below log as zero
                // and the method returns early.
                var termbases = termbaseConfiguration.Termbases ?? new List<Termbase>();
                int enabledCount = termbases.Count(tb => tb != null && tb.Enabled);
                LocalLogger.AppendBatchLog(L($"[TB] Project API termbase configuration: total={termbases.Count}, enabled={enabledCount}", $"[TB] Project API 术语库配置：总数={termbases.Count}, 启用={enabledCount}"));

                foreach (var tb in termbases.Where(tb => tb != null))
                {
                    LocalLogger.AppendBatchLog(L($"[TB]   - Configured item: {tb.Name} (Enabled={tb.Enabled})", $"[TB]   - 配置项：{tb.Name} (Enabled={tb.Enabled})"));
                }

                if (enabledCount == 0)
                {
                    return;
                }

                var tbProvider = GetPropertyOrField(termbaseConfiguration, "TermbasesProvider");
                if (tbProvider != null)
                {
                    LocalLogger.AppendBatchLog(L("[TB] Project API exposed TermbasesProvider: " + tbProvider.GetType().FullName, "[TB] Project API 暴露 TermbasesProvider: " + tbProvider.GetType().FullName));
                    TryCollectProvidersViaProjectTermbaseProvider(tbProvider, termbaseConfiguration, providers, "[TB] Project API");
                    // The URI fallback below runs only when the provider object produced nothing.
                    if (providers.Count > 0)
                    {
                        return;
                    }
                }

                var uriCandidates = new List<Uri>();
                foreach (var termbase in termbases.Where(tb => tb != null && tb.Enabled))
                {
                    uriCandidates.AddRange(CollectProviderUriCandidates(termbaseConfiguration, termbase));
                }

                if (uriCandidates.Count == 0)
                {
                    LocalLogger.AppendBatchLog(L("[TB] Could not extract a usable provider URI from the termbase configuration.", "[TB] 未从术语库配置提取到可用 Provider URI"));
                    return;
                }

                LocalLogger.AppendBatchLog(L($"[TB] Project API URI candidates: {uriCandidates.Count}", $"[TB] Project API URI 候选数：{uriCandidates.Count}"));
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var manager = Sdl.Terminology.TerminologyProvider.Core.TerminologyProviderManager.Instance;
                int failedCount = 0;
                string firstFailure = string.Empty;
                foreach (var uri in uriCandidates)
                {
                    // A null URI, or one whose AbsoluteUri was already tried, is skipped. The
                    // candidate builders produce several spellings of the same termbase, and those
                    // collapse here.
                    if (uri == null || !seen.Add(uri.AbsoluteUri))
                    {
                        continue;
                    }

                    try
                    {
                        var provider = manager.GetTerminologyProvider(uri);
                        if (provider != null && !providers.Contains(provider))
                        {
                            providers.Add(provider);
                            var providerName = GetSafeTermProviderName(provider, uri);
                            LocalLogger.AppendBatchLog(L($"[TB] Project API loaded termbase successfully: {providerName} ({uri})", $"[TB] Project API 加载术语库成功：{providerName} ({uri})"));
                            // The cap is checked only after a successful add, so failing URIs do
                            // not count toward the three.
                            if (providers.Count >= MaxTermProvidersToLoad)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are counted, and only the first one is recorded. The full
                        // summary goes to the debug log, and it appears in the batch log only when
                        // nothing loaded.
                        failedCount++;
                        if (string.IsNullOrWhiteSpace(firstFailure))
                        {
                            firstFailure = $"{uri} -> {ex.Message}";
                        }
                    }
                }

                if (failedCount > 0)
                {
                    string failureExample = string.IsNullOrWhiteSpace(firstFailure) ? "N/A" : firstFailure;
                    LocalLogger.AppendDebugLog(
                        L(
                            $"[TB DEBUG] Project API provider load failed {failedCount} time(s); first example: {failureExample}",
                            $"[TB DEBUG] Project API Provider 加载失败 {failedCount} 次，首例：{failureExample}"));

                    if (providers.Count == 0)
                    {
                        LocalLogger.AppendBatchLog(
                            L(
                                $"[TB] Project API provider load failure summary: failures={failedCount}, first example={failureExample}",
                                $"[TB] Project API Provider 加载失败汇总：失败={failedCount}，首例={failureExample}"));
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L("[TB] Project API termbase probing exception: " + ex.Message, "[TB] Project API 术语库探测异常: " + ex.Message));
            }
        }

        /// <summary>
        /// Gives a display name for the log without throwing. It uses the provider's trimmed Name
        /// if that is readable, otherwise the file name without extension from the URI's path (a
        /// file URI ending in Legal.sdltb gives "Legal"), and "(Unnamed Termbase)" as a last
        /// resort.
        /// </summary>
        private static string GetSafeTermProviderName(ITerminologyProvider provider, Uri uri)
        {
            var name = string.Empty;
            try
            {
                name = provider?.Name;
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }

            try
            {
                var path = uri != null && uri.IsFile ? uri.LocalPath : uri?.AbsolutePath;
                var stem = System.IO.Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrWhiteSpace(stem))
                {
                    return stem;
                }
            }
            catch
            {
            }

            return "(Unnamed Termbase)";
        }

        /// <summary>
        /// Builds the absolute URIs that might open this termbase: from its Name, from each raw
        /// candidate, and, when the configuration has a termbase server URI, from the server URI
        /// with its trailing slash removed, a slash, and the escaped name (a space becomes %20).
        /// Repeats are left in, and the caller's seen set removes them.
        /// </summary>
        private static IEnumerable<Uri> CollectProviderUriCandidates(TermbaseConfiguration termbaseConfiguration, Termbase termbase)
        {
            List<Uri> candidates = new List<Uri>();
            if (termbase == null)
            {
                return candidates;
            }

            TryAddUriCandidate(candidates, termbase.Name);

            foreach (var raw in CollectRawTermbaseCandidates(termbase))
            {
                TryAddUriCandidate(candidates, raw);
            }

            if (termbaseConfiguration?.TermbaseServerUri != null && !string.IsNullOrWhiteSpace(termbase.Name))
            {
                try
                {
                    var serverUri = termbaseConfiguration.TermbaseServerUri.ToString().TrimEnd('/');
                    var combined = serverUri + "/" + Uri.EscapeDataString(termbase.Name);
                    TryAddUriCandidate(candidates, combined);
                }
                catch
                {
                }
            }

            return candidates;
        }

        /// <summary>
        /// Finds termbase locations inside a settings XML string. The string is first HTML-decoded,
        /// so entity-escaped markup and URIs become plain text. Three regex passes then catch
        /// scheme URIs, drive-letter paths and UNC paths, and an XML parse adds attributes and
        /// element text whose names contain uri, path or location. Every hit must pass
        /// IsLikelyTermbaseReference. Repeats are not removed here. A string that is not
        /// well-formed XML keeps its regex hits.
        /// </summary>
        private static IEnumerable<string> ExtractUriCandidatesFromSettingsXml(string settingsXml)
        {
            List<string> candidates = new List<string>();
            if (string.IsNullOrWhiteSpace(settingsXml))
            {
                return candidates;
            }

            string plain = WebUtility.HtmlDecode(settingsXml);

            // Matches a scheme (a letter, then letters, digits, plus, hyphen or dot), then "://",
            // then everything up to whitespace, a quote or an angle bracket.
            var absoluteUriMatches = System.Text.RegularExpressions.Regex.Matches(
                plain,
                "[A-Za-z][A-Za-z0-9+\\-.]*://[^\\s\"'<>]+");
            foreach (System.Text.RegularExpressions.Match match in absoluteUriMatches)
            {
                if (string.IsNullOrWhiteSpace(match.Value))
                {
                    continue;
                }

                if (IsLikelyTermbaseReference(match.Value))
                {
                    candidates.Add(match.Value);
                }
            }

            // Matches a drive letter, a colon and a backslash, then as little text as possible up
            // to the first .sdltb or .ttb. Quotes, angle brackets and pipes are excluded. The
            // match is case-sensitive, so only a lower-case extension ends a match.
            var windowsPathMatches = System.Text.RegularExpressions.Regex.Matches(
                plain,
                "[A-Za-z]:\\\\[^\"<>|]+?\\.(sdltb|ttb)");
            foreach (System.Text.RegularExpressions.Match match in windowsPathMatches)
            {
                if (string.IsNullOrWhiteSpace(match.Value))
                {
                    continue;
                }

                if (IsLikelyTermbaseReference(match.Value))
                {
                    candidates.Add(match.Value);
                }
            }

            // Same as the previous pattern, but for UNC paths starting with two backslashes.
            var uncMatches = System.Text.RegularExpressions.Regex.Matches(
                plain,
                "\\\\\\\\[^\"<>|]+?\\.(sdltb|ttb)");
            foreach (System.Text.RegularExpressions.Match match in uncMatches)
            {
                if (string.IsNullOrWhiteSpace(match.Value))
                {
                    continue;
                }

                if (IsLikelyTermbaseReference(match.Value))
                {
                    candidates.Add(match.Value);
                }
            }

            try
            {
                var doc = XDocument.Parse(plain);

                // Attributes on the root element are read here, and again by the Descendants loop
                // below, because a document's Descendants include its root.
                foreach (var attr in doc.Root?.Attributes() ?? Enumerable.Empty<XAttribute>())
                {
                    if (attr.IsNamespaceDeclaration)
                    {
                        continue;
                    }

                    var localName = attr.Name.LocalName;
                    if (localName.IndexOf("uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        localName.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        localName.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (IsLikelyTermbaseReference(attr.Value))
                        {
                            candidates.Add(attr.Value);
                        }
                    }
                }

                foreach (var element in doc.Descendants())
                {
                    foreach (var attr in element.Attributes())
                    {
                        if (attr.IsNamespaceDeclaration)
                        {
                            continue;
                        }

                        var localName = attr.Name.LocalName;
                        if (localName.IndexOf("uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            localName.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            localName.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (IsLikelyTermbaseReference(attr.Value))
                            {
                                candidates.Add(attr.Value);
                            }
                        }
                    }

                    var elementName = element.Name.LocalName;
                    // Element text is taken only from elements whose own local name contains one
                    // of the three words, and it is trimmed first. Element.Value includes the text
                    // of child elements.
                    if (elementName.IndexOf("uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        elementName.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        elementName.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!string.IsNullOrWhiteSpace(element.Value))
                        {
                            var value = element.Value.Trim();
                            if (IsLikelyTermbaseReference(value))
                            {
                                candidates.Add(value);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return candidates;
        }

        /// <summary>
        /// Adds every absolute URI that can be made from the expanded spellings of a raw value, so
        /// one raw value can add several candidates.
        /// </summary>
        private static void TryAddUriCandidate(List<Uri> candidates, string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            foreach (var possible in ExpandPossibleTermbaseUriRawValues(rawValue))
            {
                if (Uri.TryCreate(possible, UriKind.Absolute, out var uri))
                {
                    candidates.Add(uri);
                }
            }
        }

        private static IEnumerable<string> ExpandPossibleTermbaseUriRawValues(string rawValue)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return values;
            }

            string raw = WebUtility.HtmlDecode(rawValue.Trim());
            if (string.IsNullOrWhiteSpace(raw))
            {
                return values;
            }

            // Values that do not look like termbase references return an empty list, so names such
            // as a plain termbase title produce no URIs through this path.
            if (!IsLikelyTermbaseReference(raw))
            {
                return values;
            }

            HashSet<string> dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddValue(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                var candidate = value.Trim();
                if (dedup.Contains(candidate))
                {
                    return;
                }

                dedup.Add(candidate);
                values.Add(candidate);
            }

            AddValue(raw);

            if (Path.IsPathRooted(raw))
            {
                try
                {
                    // A rooted local or UNC path becomes a file URI. The try absorbs paths that
                    // Uri rejects.
                    var fileUri = new Uri(raw);
                    AddValue(fileUri.AbsoluteUri);
                }
                catch
                {
                }
            }

            if (Uri.TryCreate(raw, UriKind.Absolute, out var absoluteUri))
            {
                if (absoluteUri.IsFile)
                {
                    AddValue(absoluteUri.AbsoluteUri);
                    AddValue("sdltb.file://" + absoluteUri.AbsolutePath);
                    AddValue("ttb.file://" + absoluteUri.AbsolutePath);
                }
                else if (absoluteUri.Scheme.Equals("sdltb.file", StringComparison.OrdinalIgnoreCase) ||
                         absoluteUri.Scheme.Equals("ttb.file", StringComparison.OrdinalIgnoreCase))
                {
                    AddValue("file://" + absoluteUri.AbsolutePath);
                }
            }

            return values;
        }

        /// <summary>
        /// Decides whether a string might point to a termbase. The checks run in order: any string
        /// containing .sdltb or .ttb, any rooted path, any file URI, the sdltb.file and ttb.file
        /// schemes, and any http or https URI not on w3.org and without "xmlschema". Plain names
        /// and other schemes are rejected.
        /// </summary>
        private static bool IsLikelyTermbaseReference(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            string value = rawValue.Trim();
            string lowered = value.ToLowerInvariant();

            if (lowered.Contains(".sdltb") || lowered.Contains(".ttb"))
            {
                return true;
            }

            if (Path.IsPathRooted(value))
            {
                return true;
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (uri.IsFile)
            {
                return true;
            }

            if (uri.Scheme.Equals("sdltb.file", StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals("ttb.file", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                string hostLower = (uri.Host ?? string.Empty).ToLowerInvariant();
                string absoluteLower = uri.AbsoluteUri.ToLowerInvariant();
                // Keeps schema and namespace URIs that are common in settings XML from being tried
                // as termbase servers.
                if (hostLower.Contains("w3.org") || absoluteLower.Contains("xmlschema"))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Read a property or field via reflection
        /// </summary>
        private static object GetPropertyOrField(object obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            var type = obj.GetType();
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

            var prop = type.GetProperty(name, flags);
            if (prop != null)
            {
                try
                {
                    return prop.GetValue(obj);
                }
                catch
                {
                }
            }

            var field = type.GetField(name, flags);
            if (field != null)
            {
                try
                {
                    return field.GetValue(obj);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Find an object by type name (via reflection)
        /// </summary>
        private object FindObjectByTypeName(object root, string[] typeNames)
        {
            if (root == null)
            {
                return null;
            }

            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

            foreach (var prop in root.GetType().GetProperties(flags))
            {
                try
                {
                    var value = prop.GetValue(root);
                    if (value == null)
                    {
                        continue;
                    }

                    foreach (var typeName in typeNames)
                    {
                        if (value.GetType().Name.Contains(typeName) ||
                            value.GetType().FullName.Contains(typeName))
                        {
                            return value;
                        }
                    }

                    var interfaces = value.GetType().GetInterfaces();
                    foreach (var iface in interfaces)
                    {
                        foreach (var typeName in typeNames)
                        {
                            if (iface.Name.Contains(typeName))
                            {
                                return value;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            foreach (var field in root.GetType().GetFields(flags))
            {
                try
                {
                    var value = field.GetValue(root);
                    if (value == null)
                    {
                        continue;
                    }

                    foreach (var typeName in typeNames)
                    {
                        if (value.GetType().Name.Contains(typeName) ||
                            value.GetType().FullName.Contains(typeName))
                        {
                            return value;
                        }
                    }

                    var interfaces = value.GetType().GetInterfaces();
                    foreach (var iface in interfaces)
                    {
                        foreach (var typeName in typeNames)
                        {
                            if (iface.Name.Contains(typeName))
                            {
                                return value;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Deep search by BFS for terminology providers
        /// </summary>
        private List<ITerminologyProvider> DeepSearchTerminologyProviders(object root)
        {
            var results = new List<ITerminologyProvider>();
            var visited = new HashSet<object>();
            var queue = new Queue<object>();

            queue.Enqueue(root);
            visited.Add(root);

            while (queue.Count > 0 && results.Count < MaxTermProvidersToLoad)
            {
                var current = queue.Dequeue();
                if (current == null)
                {
                    continue;
                }

                var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

                var interfaces = current.GetType().GetInterfaces();
                foreach (var iface in interfaces)
                {
                    if (iface.Name == "IProjectTermbaseProvider")
                    {
                        LocalLogger.AppendBatchLog(L($"[TB] Deep search found IProjectTermbaseProvider: {current.GetType().FullName}", $"[TB] 深度搜索找到 IProjectTermbaseProvider: {current.GetType().FullName}"));

                        // The termbase configuration is taken from a TermbaseConfiguration member,
                        // then from Configuration, and otherwise the provider object itself stands
                        // in.
                        var tbConfig = GetPropertyOrField(current, "TermbaseConfiguration") ??
                                       GetPropertyOrField(current, "Configuration") ??
                                       current;

                        TryCollectProvidersViaProjectTermbaseProvider(current, tbConfig, results, L("[TB] Deep search", "[TB] 深度搜索"));
                        // Stops checking this object's other interfaces once one match has been
                        // handled, so the same object is not collected twice.
                        break;
                    }
                }

                // The limit counts every object ever seen, not the queue length. After 30, queued
                // objects are still checked for the interface, but their members are not expanded.
                if (visited.Count < 30)
                {
                    foreach (var prop in current.GetType().GetProperties(flags))
                    {
                        try
                        {
                            // Write-only and indexed properties are skipped, because GetValue
                            // cannot read them without index arguments.
                            if (!prop.CanRead || prop.GetIndexParameters().Length > 0)
                            {
                                continue;
                            }

                            var value = prop.GetValue(current);
                            if (value != null && !visited.Contains(value) && value.GetType().FullName.StartsWith("Sdl."))
                            {
                                visited.Add(value);
                                queue.Enqueue(value);
                            }
                        }
                        catch
                        {
                        }
                    }

                    foreach (var field in current.GetType().GetFields(flags))
                    {
                        try
                        {
                            var value = field.GetValue(current);
                            if (value != null && !visited.Contains(value) && value.GetType().FullName.StartsWith("Sdl."))
                            {
                                visited.Add(value);
                                queue.Enqueue(value);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Get cached termbase providers with one-time warmup
        /// </summary>
        private List<ITerminologyProvider> GetCachedTerminologyProviders()
        {
            if (_termProvidersResolved)
            {
                return _cachedTermProviders;
            }

            var settings = GetSetting<AIBatchSettings>();
            if (settings != null && !settings.UseTermbase)
            {
                _cachedTermProviders = new List<ITerminologyProvider>();
                _termProvidersResolved = true;
                LocalLogger.AppendBatchLog(L("[TB] Termbase reference is disabled (UseTermbase=False); skipping termbase probing.", "[TB] 已禁用术语库参考（UseTermbase=False），跳过术语库探测"));
                return _cachedTermProviders;
            }

            var sw = Stopwatch.StartNew();
            _cachedTermProviders = GetTerminologyProviders() ?? new List<ITerminologyProvider>();
            _cachedTermProviders = WarmupTerminologyProviders(_cachedTermProviders);
            sw.Stop();
            LocalLogger.AppendBatchLog(L($"[Perf] Termbase probing took {sw.ElapsedMilliseconds}ms (first run only).", $"[Perf] 术语库探测耗时：{sw.ElapsedMilliseconds}ms（仅首次）"));
            _termProvidersResolved = true;
            return _cachedTermProviders;
        }

        /// <summary>
        /// Returns only the providers that are ready to search. Each one is initialized if it
        /// reports otherwise. Providers with SearchEnabled false, and any provider that throws
        /// during these steps, are logged and dropped, so one broken termbase does not remove the
        /// others.
        /// </summary>
        private List<ITerminologyProvider> WarmupTerminologyProviders(List<ITerminologyProvider> providers)
        {
            var ready = new List<ITerminologyProvider>();
            if (providers == null || providers.Count == 0)
            {
                return ready;
            }

            foreach (var provider in providers)
            {
                if (provider == null)
                {
                    continue;
                }

                try
                {
                    if (!IsProviderInitialized(provider))
                    {
                        TryInitializeProvider(provider);
                    }

                    if (!provider.SearchEnabled)
                    {
                        string providerName = "(Unknown Provider)";
                        try
                        {
                            providerName = provider.Name;
                        }
                        catch
                        {
                        }

                        LocalLogger.AppendBatchLog(L("[TB] Provider search is unavailable; skipped: " + providerName, "[TB] Provider 搜索不可用，已跳过：" + providerName));
                        continue;
                    }

                    ready.Add(provider);
                }
                catch (Exception ex)
                {
                    string providerName = "(Unknown Provider)";
                    try
                    {
                        providerName = provider.Name;
                    }
                    catch
                    {
                    }

                    LocalLogger.AppendBatchLog(L($"[TB] Provider warmup failed; skipped: {providerName} -> {ex.Message}", $"[TB] Provider 预热失败，已跳过：{providerName} -> {ex.Message}"));
                }
            }

            return ready;
        }

        /// <summary>
        /// Finds GetTermbaseConfiguration by reflection. It prefers a public overload taking one
        /// bool, called with false, and falls back to a parameterless one. A missing method, an
        /// invocation error or a result of another type gives null.
        /// </summary>
        private static TermbaseConfiguration GetProjectTermbaseConfiguration(IProject project)
        {
            if (project == null)
            {
                return null;
            }

            try
            {
                var methods = project.GetType()
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => string.Equals(m.Name, "GetTermbaseConfiguration", StringComparison.Ordinal))
                    .ToList();

                var fullProjectMethod = methods.FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return parameters.Length == 1 && parameters[0].ParameterType == typeof(bool);
                });

                if (fullProjectMethod != null)
                {
                    return fullProjectMethod.Invoke(project, new object[] { false }) as TermbaseConfiguration;
                }

                var noArgMethod = methods.FirstOrDefault(m => m.GetParameters().Length == 0);
                if (noArgMethod != null)
                {
                    return noArgMethod.Invoke(project, null) as TermbaseConfiguration;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Treats a missing IsInitialized property, a null value or any read or conversion error as
        /// initialized. Initialize is therefore attempted only when the property explicitly reports
        /// false.
        /// </summary>
        private static bool IsProviderInitialized(ITerminologyProvider provider)
        {
            if (provider == null)
            {
                return false;
            }

            try
            {
                var prop = provider.GetType().GetProperty("IsInitialized", BindingFlags.Public | BindingFlags.Instance);
                if (prop == null)
                {
                    return true;
                }

                var value = prop.GetValue(provider, null);
                if (value == null)
                {
                    return true;
                }

                return Convert.ToBoolean(value);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Calls a public Initialize method if one can be found and invoked without arguments.
        /// Every error is ignored, and WarmupTerminologyProviders then judges the provider by
        /// SearchEnabled.
        /// </summary>
        private static void TryInitializeProvider(ITerminologyProvider provider)
        {
            if (provider == null)
            {
                return;
            }

            try
            {
                var method = provider.GetType().GetMethod("Initialize", BindingFlags.Public | BindingFlags.Instance);
                if (method != null)
                {
                    method.Invoke(provider, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called once per file before conversion. It re-reads settings and layers local JSON, the
        /// feature policy and the cached API profile on top. It then checks the ai-polish license,
        /// runs the preflight, gets the cached termbases and attaches one processor to the file.
        /// Any failure is logged and the file counted as skipped. Only cancellation, preflight and
        /// missing-key errors are rethrown; the license exception matches none of these, so an
        /// unlicensed run logs and skips each file in turn.
        /// </summary>
        protected override void ConfigureConverter(ProjectFile projectFile, IMultiFileConverter multiFileConverter)
        {
            try
            {
                // A cancel request that arrives between files skips the rest without attaching
                // processors or calling the model.
                if (_taskCancellation.IsCancellationRequested)
                {
                    LocalLogger.AppendBatchLog("[Batch] Cancellation requested before converter setup, skip file.");
                    MarkFileSkipped();
                    return;
                }

                var settings = GetSetting<AIBatchSettings>();
                settings?.ApplyLocalJsonOverrides();
                FeaturePolicy featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(settings);
                featurePolicy.ApplyToBatchSettings(settings);
                // The profile is re-applied because settings were just re-read and overridden
                // again. Without this, the per-file processor could use the plain settings values
                // in place of the profile's.
                ApplyApiProfileContextToSettings(settings, _apiProfileContext);
                if (!featurePolicy.AllowsProduct("ai-polish"))
                {
                    throw new Exception("IxdeVel Copilot AI Polish is not included in the current license. Please choose an AI Polish or bundle license.");
                }

                LocalLogger.AppendBatchLog(L($"[DEBUG] Current file physical path: {projectFile.LocalFilePath}", $"[DEBUG] 当前处理文件的真实物理路径：{projectFile.LocalFilePath}"));
                LocalLogger.AppendBatchLog(L($"[DEBUG] Current file language: {TradosLanguageCompat.GetPreferredLanguageName(projectFile.Language, "Unknown")}", $"[DEBUG] 当前文件的所属语言：{TradosLanguageCompat.GetPreferredLanguageName(projectFile.Language, "Unknown")}"));
                // The file's RequestTimeoutSeconds serves as the minimum timeout. The probe itself
                // runs only for the first file, and later files reuse its outcome.
                EnsureModelConnectivityPreflight(settings, "IxdeVel Copilot AI Polish", settings.RequestTimeoutSeconds);
                LocalLogger.AppendBatchLog(L("[DEBUG] ConfigureConverter: preparing to attach processor to pipeline.", "[DEBUG] ConfigureConverter: 准备挂载处理器到管道"));

                string targetLang = TradosLanguageCompat.GetPreferredLanguageName(projectFile.Language, "unknown");
                LocalLogger.AppendBatchLog(L($"[DEBUG] Target language: {targetLang} (Culture={TradosLanguageCompat.GetCultureName(projectFile.Language)})", $"[DEBUG] 目标语言: {targetLang} (Culture={TradosLanguageCompat.GetCultureName(projectFile.Language)})"));

                string projectId = Project?.GetProjectInfo()?.Id.ToString() ?? "unknown";
                string projectName = Project?.GetProjectInfo()?.Name ?? "Unknown Project";

                // The first file pays the cost of termbase probing here. Later files get the same
                // cached list.
                List<ITerminologyProvider> termProviders = GetCachedTerminologyProviders();
                if (!settings.UseTermbase)
                {
                    LocalLogger.AppendBatchLog(L("[Batch] Termbase reference is disabled.", "[Batch] 术语库参考已关闭"));
                }
                else if (termProviders != null && termProviders.Count > 0)
                {
                    LocalLogger.AppendBatchLog(L($"[Batch] Retrieved {termProviders.Count} termbase provider(s).", $"[Batch] 已获取 {termProviders.Count} 个术语库提供者"));
                }
                else
                {
                    LocalLogger.AppendBatchLog(L("[Batch] No usable termbase provider found (core functionality is unaffected).", "[Batch] 未找到可用术语库提供者（不影响核心功能）"));
                }

                // Each file gets its own processor, but all processors share the provider list,
                // the style-guide context and the cancellation object.
                var aiProcessor = new AIBatchBilingualProcessor(settings, projectFile.Name, projectId, projectName, targetLang, termProviders, Project, _styleGuideContext, _taskCancellation);
                multiFileConverter.AddBilingualProcessor(aiProcessor);
                LocalLogger.AppendBatchLog(L($"[DEBUG] ConfigureConverter: processor attached, file={projectFile.Name}", $"[DEBUG] ConfigureConverter: 处理器已挂载，文件={projectFile.Name}"));
                MarkFileProcessed();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L($"[Batch ERROR] File processing failed: {projectFile.Name}", $"[Batch ERROR] 文件处理失败：{projectFile.Name}"));
                LocalLogger.AppendBatchLog(L($"  - Exception: {ex.Message}", $"  - 异常：{ex.Message}"));
                MarkFileSkipped();
                // Cancellation must propagate so the framework stops the task. It is not recorded
                // as a skipped file and then continued past.
                if (ex is OperationCanceledException)
                {
                    throw;
                }

                // These string matches depend on the exact message texts thrown by
                // EnsureModelConnectivityPreflight and by the code that reports a missing key. If
                // those texts change, these errors are swallowed per file.
                if (ex.Message.Contains("API preflight failed"))
                {
                    throw;
                }

                if (ex.Message.Contains("未配置 API Key") || ex.Message.Contains("API key is not configured"))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false only when the task was cancelled with rollback requested. Otherwise it
        /// returns true, which the log treats as forcing the file to be saved, including files
        /// skipped because of an error.
        /// </summary>
        public override bool OnFileComplete(ProjectFile projectFile, IMultiFileConverter multiFileConverter)
        {
            if (_taskCancellation.IsCancellationRequested && _taskCancellation.IsRollbackRequested)
            {
                LocalLogger.AppendBatchLog("[Batch] OnFileComplete: cancellation with rollback requested, return false.");
                return false;
            }

            LocalLogger.AppendBatchLog(L("[DEBUG] OnFileComplete: file processing complete; returning true to force save.", "[DEBUG] OnFileComplete: 文件处理完成，返回 true 强制保存"));
            return true;
        }

        /// <summary>
        /// The shared cancellation state is set before the base call, so running processors and a
        /// pending preflight probe see the request through the same object.
        /// </summary>
        public override void Cancel(bool doRollback)
        {
            _taskCancellation.Cancel(doRollback);
            LocalLogger.AppendBatchLog($"[Batch] Cancel requested. Rollback={doRollback}");
            base.Cancel(doRollback);
        }

        /// <summary>
        /// Writes the run summary from the two counters, then calls the base completion. The batch
        /// log is flushed last, so the messages written around the base call are included.
        /// </summary>
        public override void TaskComplete()
        {
            LocalLogger.AppendBatchLog(L($"[DEBUG] TaskComplete called, processed {_processedFileCount} file(s).", $"[DEBUG] TaskComplete 被调用，已处理 {_processedFileCount} 个文件"));

            LocalLogger.AppendBatchLog("========================================");
            LocalLogger.AppendBatchLog(L("[Batch] Task complete", "[Batch] 任务完成"));
            LocalLogger.AppendBatchLog(L($"  - Processed files: {_processedFileCount}", $"  - 已处理文件：{_processedFileCount}"));
            LocalLogger.AppendBatchLog(L($"  - Skipped files: {_skippedFileCount}", $"  - 已跳过文件：{_skippedFileCount}"));
            LocalLogger.AppendBatchLog("========================================");

            LocalLogger.AppendBatchLog(L("[DEBUG] TaskComplete: preparing to call base.TaskComplete().", "[DEBUG] TaskComplete: 准备调用 base.TaskComplete()"));
            base.TaskComplete();
            LocalLogger.AppendBatchLog(L("[DEBUG] TaskComplete: base call completed; files should be saved.", "[DEBUG] TaskComplete: base 调用完成，文件应该已保存"));
            LocalLogger.FlushBatchLog();
        }
    }
}
