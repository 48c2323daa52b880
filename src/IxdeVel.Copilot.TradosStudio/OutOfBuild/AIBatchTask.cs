/*
 * Serves as the shared base for Trados file-processing batch tasks. OnInitializeTask merges local
 * JSON settings and the feature policy into the task settings, drops selections carried over from
 * another project, and resolves one style guide context and one API profile context for the whole
 * run, writing both back into the settings. Derived tasks call EnsureModelConnectivityPreflight
 * before sending work; it probes the endpoint once per run. They also report progress through
 * MarkFileProcessed and MarkFileSkipped. Termbase providers are located once, capped at three,
 * warmed up and cached. The shared cancellation state decides whether OnFileComplete lets the host
 * save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sdl.ProjectAutomation.AutomaticTasks;
using Sdl.ProjectAutomation.FileBased;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;
using Newtonsoft.Json;
using System.Text;
using Sdl.FileTypeSupport.Framework.IntegrationApi;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Trados 批处理任务基类：负责任务初始化、项目级配置解析、模型连通性预检与术语库 Provider 解析。
    /// </summary>
    public abstract class AIBatchTask : AbstractFileContentProcessingAutomaticTask
    {
        /// <summary>
        /// Returns whichever of the English or Chinese text UiLanguageService.T picks; every
        /// bilingual log line in this class goes through this helper.
        /// </summary>
        private static string L(string english, string chinese)
        {
            return UiLanguageService.T(english, chinese);
        }

        /// <summary>
        /// Derived tasks bump these counters through MarkFileProcessed and MarkFileSkipped, and
        /// TaskComplete reads them for its summary; they start at zero and OnInitializeTask does
        /// not touch them.
        /// </summary>
        private int _processedFileCount = 0;
        private int _skippedFileCount = 0;
        // 是否已尝试解析术语库 Provider（用于每次批处理只做一次）。
        private bool _termProvidersResolved = false;
        // 模型连通性预检是否已执行、是否通过（每次批处理只做一次）。
        private bool _modelConnectivityPreflightChecked = false;
        private bool _modelConnectivityPreflightPassed = false;
        // 已解析的术语库 Provider 缓存。
        private List<ITerminologyProvider> _cachedTermProviders = new List<ITerminologyProvider>();
        // 本次任务启动时解析到的风格指南上下文，运行期只复用这一份，避免中途切换影响同一批字串。
        private StyleGuideRuntimeContext _styleGuideContext = StyleGuideRuntimeContext.Empty;
        /// <summary>
        /// Holds the API profile picked at initialization. Its values are already copied into the
        /// settings by then, and BuildApiProfileOverrideSummary reads it again when a preflight
        /// failure is reported.
        /// </summary>
        private ApiProfileRuntimeContext _apiProfileContext = ApiProfileRuntimeContext.Empty;

        /// <summary>
        /// OnInitializeTask replaces this with a fresh instance and Cancel sets it. Its token is
        /// passed to the connectivity probe, and OnFileComplete reads its rollback flag.
        /// </summary>
        private BatchTaskCancellation _taskCancellation = new BatchTaskCancellation();

        // 术语库上下文最多参考的 Provider 数量
        private const int MaxTermProvidersToLoad = 3;

        /// <summary>
        /// Exposes the same cancellation object to derived tasks so their per-file work can observe
        /// Cancel. Read it after OnInitializeTask, because that method swaps in a new instance.
        /// </summary>
        protected BatchTaskCancellation TaskCancellationState
        {
            get { return _taskCancellation; }
        }

        /// <summary>
        /// 任务显示名（用于 UI）
        /// </summary>
        protected virtual string BatchTaskDisplayName
        {
            // Appears in the start-up log line; derived tasks override it to name themselves.
            get { return "IxdeVel Copilot AI Polish"; }
        }

        /// <summary>
        /// 是否记录 FuzzyLowerBound 日志
        /// </summary>
        protected virtual bool LogFuzzyThreshold
        {
            // Derived tasks return false to leave the FuzzyLowerBound line out of the start-up
            // log.
            get { return true; }
        }

        protected void MarkFileProcessed()
        {
            _processedFileCount++;
        }

        protected void MarkFileSkipped()
        {
            _skippedFileCount++;
        }

        /// <summary>
        /// Writes the given settings as JSON to api_config.json in the app data folder, creating
        /// the folder first if it is missing. ApiKey and LicenseKey go through
        /// ProtectedSettings.Protect, and every other field is copied as is. A null settings object
        /// writes nothing. Any exception, from creating the directory to writing the file, is
        /// swallowed, so the caller gets no signal that the save failed.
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
                string configDir = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                var payload = new ApiLocalConfig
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

                // The whole file is replaced on each call with UTF-8 text; nothing already in the
                // file is merged.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                System.IO.File.WriteAllText(configPath, json, Encoding.UTF8);
            }
            catch
            {
                // ignore persistence failure
            }
        }

        /// <summary>
        /// Runs once before any file is processed, and the order of its steps matters. Local JSON
        /// overrides are applied before the feature policy, so the policy works on the latest
        /// values. Cross-project selections are cleared before the contexts are resolved, so
        /// resolution sees Auto. The profile is applied to the settings before logging, so the log
        /// shows the effective endpoint and model.
        /// </summary>
        protected override void OnInitializeTask()
        {
            base.OnInitializeTask();
            // A new cancellation object for each run, so a cancel recorded by an earlier run on
            // the same instance does not carry over.
            _taskCancellation = new BatchTaskCancellation();

            // Starts the batch log before anything below writes to it; TaskComplete flushes it at
            // the end.
            LocalLogger.BeginBatchLog();

            // 批处理任务启动时的日志
            var settings = GetSetting<AIBatchSettings>();
            var moduleOwner = ProductBranding.GetModuleOwnerInfo();
            // 让批处理运行时始终使用最新的本地 JSON 配置（tiers 等），避免弹窗未回写 task settings 导致看似“无效”
            settings.ApplyLocalJsonOverrides();
            var featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(settings);
            // The policy is applied to the settings object itself, so every value logged and used
            // afterwards already reflects it.
            featurePolicy.ApplyToBatchSettings(settings);

            // These fallbacks stay when there is no project or its info is null. projectName is
            // also passed to the style guide and API profile resolvers and is stored as the last
            // project name.
            string projectName = L("Unknown project", "未知项目");
            string projectId = "unknown";

            if (Project != null)
            {
                var projectInfo = Project.GetProjectInfo();
                projectName = projectInfo?.Name ?? projectName;
                // When projectInfo is null, projectInfo?.Id.ToString() is null and the fallback
                // "unknown" remains.
                projectId = projectInfo?.Id.ToString() ?? projectId;
            }

            // Must run before the two Resolve calls, because it may reset the selection source to
            // Auto and blank the selected ids they read.
            NormalizeProjectScopedSelections(settings, projectName);
            _styleGuideContext = ResolveStyleGuideContext(settings, projectName);
            // Writes the resolved choice back into the settings, together with the project name,
            // so the settings record which style guide was used and for which project.
            // NormalizeProjectScopedSelections compares against that project name.
            settings.SelectedStyleGuideClientId = _styleGuideContext.ClientId;
            settings.SelectedStyleGuideVersion = _styleGuideContext.Version;
            settings.StyleGuideSelectionSource = _styleGuideContext.Source;
            settings.StyleGuideLastProjectName = projectName;

            _apiProfileContext = ResolveApiProfileContext(settings, projectName);
            // Copies profile values into ApiKey, BaseUrl, ModelName and the timeout before they
            // are logged and before any preflight reads them.
            ApplyApiProfileContextToSettings(settings, _apiProfileContext);
            settings.SelectedApiProfileId = _apiProfileContext.ProfileId;
            settings.ApiProfileSelectionSource = _apiProfileContext.Source;
            settings.ApiProfileLastProjectName = projectName;

            LocalLogger.AppendBatchLog("========================================");
            LocalLogger.AppendBatchLog($"[Module] Owner={moduleOwner.OriginCode}, MachineTag={moduleOwner.MachineTag}, Scope={moduleOwner.Scope}, Origin={moduleOwner.OriginInfo}");
            // Logs the plugin assembly path and that file's last write time, which shows which
            // build of the plugin ran.
            LocalLogger.AppendBatchLog($"[Plugin] Assembly={System.Reflection.Assembly.GetExecutingAssembly().Location}, Built={System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location):yyyy-MM-dd HH:mm:ss}");
            LocalLogger.AppendBatchLog(L($"[Batch] {BatchTaskDisplayName} task started", $"[Batch] {BatchTaskDisplayName} 任务启动"));
            LocalLogger.AppendBatchLog("[FeaturePolicy] " + featurePolicy.BuildPolicySummary());
            LocalLogger.AppendBatchLog(L($"  - Process locked segments: {settings.ProcessLocked}", $"  - 处理锁定句段: {settings.ProcessLocked}"));
            LocalLogger.AppendBatchLog(L(
                $"  - Confirmation status scope (checked = process): {settings.GetSelectedConfirmationStatusesText()}",
                $"  - 处理确认状态(勾选=处理): {settings.GetSelectedConfirmationStatusesText()}"));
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
            // Only whether a key is present is logged, never its value.
            LocalLogger.AppendBatchLog(L($"  - ApiKey: {(string.IsNullOrEmpty(settings.ApiKey) ? "not configured" : "configured (***)")}", $"  - ApiKey: {(string.IsNullOrEmpty(settings.ApiKey) ? "未配置" : "已配置 (***)")}"));
            LocalLogger.AppendBatchLog($"[StyleGuide] Profile={FormatStyleGuideValue(_styleGuideContext.ProfileName)} Version={FormatStyleGuideValue(_styleGuideContext.Version)} Hash={FormatStyleGuideValue(_styleGuideContext.Hash)} SelectionSource={FormatStyleGuideValue(_styleGuideContext.Source)} Rule={FormatStyleGuideValue(_styleGuideContext.MatchedRule)}");
            // ProfileModel is the profile's own model and EffectiveModel is the one left in the
            // settings. They can differ when ApiProfileOverrideModelName kept the settings' own
            // model.
            LocalLogger.AppendBatchLog($"[ApiProfile] Profile={FormatApiProfileValue(_apiProfileContext.ProfileName)} SelectionSource={FormatApiProfileValue(_apiProfileContext.Source)} Rule={FormatApiProfileValue(_apiProfileContext.MatchedRule)} ProfileModel={FormatApiProfileValue(_apiProfileContext.ModelName)} EffectiveModel={FormatApiProfileValue(settings.ModelName)} Overrides={BuildApiProfileOverrideSummary(settings, _apiProfileContext)}");

            if (Project != null)
            {
                LocalLogger.AppendBatchLog(L($"[Batch] Project: {projectName} ({projectId})", $"[Batch] 项目：{projectName} ({projectId})"));
            }
        }

        /// <summary>
        /// Clears choices that belong to a previously used project. A Manual style guide or API
        /// profile choice is reset to Auto with empty ids only when its recorded project name is
        /// non-blank and differs from the current one; a blank recorded name is never a mismatch.
        /// API override flags are also cleared on a mismatch whatever the selection source, which
        /// the third block handles for Auto selections that the second block leaves alone.
        /// </summary>
        private static void NormalizeProjectScopedSelections(AIBatchSettings settings, string projectName)
        {
            if (settings == null)
            {
                return;
            }

            if (IsManualSelectionFromAnotherProject(settings.StyleGuideSelectionSource, settings.StyleGuideLastProjectName, projectName))
            {
                LocalLogger.AppendBatchLog(L(
                    "[StyleGuide] Ignored manual selection from another project: LastProject=" + settings.StyleGuideLastProjectName + ", CurrentProject=" + projectName + "; using Auto.",
                    "[StyleGuide] 忽略旧项目手动选择：LastProject=" + settings.StyleGuideLastProjectName + ", CurrentProject=" + projectName + "，改用 Auto。"));
                settings.StyleGuideSelectionSource = "Auto";
                settings.SelectedStyleGuideClientId = string.Empty;
                settings.SelectedStyleGuideVersion = string.Empty;
            }

            if (IsManualSelectionFromAnotherProject(settings.ApiProfileSelectionSource, settings.ApiProfileLastProjectName, projectName))
            {
                LocalLogger.AppendBatchLog(L(
                    "[ApiProfile] Ignored manual selection from another project: LastProject=" + settings.ApiProfileLastProjectName + ", CurrentProject=" + projectName + "; using Auto.",
                    "[ApiProfile] 忽略旧项目手动选择：LastProject=" + settings.ApiProfileLastProjectName + ", CurrentProject=" + projectName + "，改用 Auto。"));
                settings.ApiProfileSelectionSource = "Auto";
                settings.SelectedApiProfileId = string.Empty;
                ResetApiProfileOverrides(settings);
            }

            // Example: source Auto, last project "A", current "B", ModelName override on. The
            // Manual check above is false, this check is true, and all four override flags are
            // cleared.
            if (HasProjectMismatch(settings.ApiProfileLastProjectName, projectName) &&
                (settings.ApiProfileOverrideApiKey || settings.ApiProfileOverrideBaseUrl || settings.ApiProfileOverrideModelName || settings.ApiProfileOverrideRequestTimeoutSeconds))
            {
                LocalLogger.AppendBatchLog(L(
                    "[ApiProfile] Ignored API override parameters from another project: LastProject=" + settings.ApiProfileLastProjectName + ", CurrentProject=" + projectName + ".",
                    "[ApiProfile] 忽略旧项目 API 覆盖参数：LastProject=" + settings.ApiProfileLastProjectName + ", CurrentProject=" + projectName + "。"));
                ResetApiProfileOverrides(settings);
            }
        }

        /// <summary>
        /// The source comparison ignores case, so "manual" and "MANUAL" both count as a manual
        /// choice.
        /// </summary>
        private static bool IsManualSelectionFromAnotherProject(string source, string lastProjectName, string currentProjectName)
        {
            return string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase) &&
                   HasProjectMismatch(lastProjectName, currentProjectName);
        }

        /// <summary>
        /// Example: "Alpha " and "alpha" are not a mismatch after Trim and a case-insensitive
        /// compare. "" and "Beta" are not a mismatch either, because a blank name on either side
        /// makes the result false.
        /// </summary>
        private static bool HasProjectMismatch(string lastProjectName, string currentProjectName)
        {
            return !string.IsNullOrWhiteSpace(lastProjectName) &&
                   !string.IsNullOrWhiteSpace(currentProjectName) &&
                   !string.Equals(lastProjectName.Trim(), currentProjectName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears all four override flags, so every API field is taken from the profile again
        /// wherever the profile has a value.
        /// </summary>
        private static void ResetApiProfileOverrides(AIBatchSettings settings)
        {
            settings.ApiProfileOverrideApiKey = false;
            settings.ApiProfileOverrideBaseUrl = false;
            settings.ApiProfileOverrideModelName = false;
            settings.ApiProfileOverrideRequestTimeoutSeconds = false;
        }

        /// <summary>
        /// Resolves against the loaded style guide store, passing the project name, an empty
        /// string, the selected client id and the selection source. Any exception is logged and
        /// yields StyleGuideRuntimeContext.Empty, so initialization continues without a style
        /// guide.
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
                LocalLogger.AppendBatchLog(L(
                    "[StyleGuide] Failed to parse configuration; falling back to empty context. Error=" + ex.Message,
                    "[StyleGuide] 解析失败，回退为空。Error=" + ex.Message));
                return StyleGuideRuntimeContext.Empty;
            }
        }

        /// <summary>
        /// Works like ResolveStyleGuideContext but for API profiles; a failure is logged and
        /// ApiProfileRuntimeContext.Empty is returned.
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
                LocalLogger.AppendBatchLog(L(
                    "[ApiProfile] Failed to parse configuration; falling back to empty context. Error=" + ex.Message,
                    "[ApiProfile] 解析失败，回退为空。Error=" + ex.Message));
                return ApiProfileRuntimeContext.Empty;
            }
        }

        /// <summary>
        /// Copies each profile value into the settings unless the matching override flag is set,
        /// and blank profile values never replace a setting. Nothing is copied without a profile.
        /// Example: all override flags off, profile BaseUrl blank, ModelName "m1". BaseUrl stays as
        /// configured and ModelName becomes "m1".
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

            // The profile timeout goes through NormalizeTimeout first, and only a positive result
            // replaces RequestTimeoutSeconds; otherwise the existing timeout stays.
            if (!settings.ApiProfileOverrideRequestTimeoutSeconds && context.RequestTimeoutSeconds.HasValue)
            {
                int normalizedTimeoutSeconds = ApiProfileManager.NormalizeTimeout(context.RequestTimeoutSeconds.Value);
                if (normalizedTimeoutSeconds > 0)
                {
                    settings.RequestTimeoutSeconds = normalizedTimeoutSeconds;
                }
            }
        }

        /// <summary>
        /// Lists the fields where an override flag is set and the profile also has a value, which
        /// are the fields where the settings' own value won over the profile. The names are joined
        /// with '/'. The result is "None" when there is no profile or nothing qualifies. Example:
        /// ApiKey and Timeout overrides on and the profile has both, giving "ApiKey/Timeout".
        /// </summary>
        private static string BuildApiProfileOverrideSummary(AIBatchSettings settings, ApiProfileRuntimeContext context)
        {
            if (settings == null || context == null || !context.HasProfile)
            {
                return "None";
            }

            List<string> labels = new List<string>();
            if (settings.ApiProfileOverrideApiKey && !string.IsNullOrWhiteSpace(context.ApiKey))
            {
                labels.Add("ApiKey");
            }
            if (settings.ApiProfileOverrideBaseUrl && !string.IsNullOrWhiteSpace(context.BaseUrl))
            {
                labels.Add("BaseUrl");
            }
            if (settings.ApiProfileOverrideModelName && !string.IsNullOrWhiteSpace(context.ModelName))
            {
                labels.Add("ModelName");
            }
            if (settings.ApiProfileOverrideRequestTimeoutSeconds && context.RequestTimeoutSeconds.HasValue)
            {
                labels.Add("Timeout");
            }

            return labels.Count == 0 ? "None" : string.Join("/", labels);
        }

        /// <summary>
        /// A blank value becomes "N/A" so no log field is empty; FormatApiProfileValue applies the
        /// same rule.
        /// </summary>
        private static string FormatStyleGuideValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
        }

        private static string FormatApiProfileValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
        }

        /// <summary>
        /// Checks once per run that the resolved endpoint answers a small probe request, and throws
        /// an Exception with details on failure. Derived tasks call this before sending work.
        /// minimumTimeoutSeconds is passed to CommercialAuthResolver.Resolve along with the
        /// settings. A blank productName is labelled "AI batch task" in messages.
        /// </summary>
        protected void EnsureModelConnectivityPreflight(AIBatchSettings settings, string productName, int minimumTimeoutSeconds)
        {
            string label = string.IsNullOrWhiteSpace(productName) ? "AI batch task" : productName.Trim();
            // Later calls reuse the first outcome: after a success they return at once, and after
            // a failure they throw again without another network request.
            if (_modelConnectivityPreflightChecked)
            {
                if (!_modelConnectivityPreflightPassed)
                {
                    throw new Exception(label + " API preflight failed previously in this run.");
                }

                return;
            }

            // Set before any validation. A null settings object, an unconfigured endpoint, a
            // failed probe or an exception from the probe all leave Passed false, so every later
            // call in this run throws.
            _modelConnectivityPreflightChecked = true;
            if (settings == null)
            {
                throw new Exception(label + " API preflight failed: settings is null.");
            }

            LLMEndpointConfig endpoint = CommercialAuthResolver.Resolve(
                settings,
                true,
                minimumTimeoutSeconds);
            if (endpoint == null || !endpoint.IsConfigured)
            {
                throw new Exception(label + " API preflight failed: " + (endpoint?.ErrorMessage ?? "access or model API settings are incomplete."));
            }

            // Clamps the probe timeout to 10 through 30 seconds, so 5 becomes 10, 20 stays 20 and
            // 120 becomes 30. The configured request timeout itself is not changed.
            int probeTimeout = Math.Min(30, Math.Max(10, endpoint.TimeoutSeconds));
            LocalLogger.AppendBatchLog("[" + label + "] API preflight: verifying endpoint, key and model with a tiny request.");
            var client = new LLMApiClient(endpoint.ApiKey, endpoint.BaseUrl, endpoint.ModelName, probeTimeout);
            // Blocks on the async probe with the run's cancellation token, falling back to
            // CancellationToken.None only when the state object is null.
            LLMResponse response = client.SendConnectivityProbeAsync(
                _taskCancellation != null ? _taskCancellation.Token : System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            if (response == null || !response.IsSuccess)
            {
                string message = response?.ErrorMessage ?? "No response";
                string profileId = string.IsNullOrWhiteSpace(settings.SelectedApiProfileId) ? "N/A" : settings.SelectedApiProfileId;
                string source = string.IsNullOrWhiteSpace(settings.ApiProfileSelectionSource) ? "Auto" : settings.ApiProfileSelectionSource;
                // The failure message adds the auth mode, endpoint, model, profile id, selection
                // source and override summary, but not the key.
                string detail = message +
                    " | Auth=" + endpoint.AuthMode +
                    " | BaseUrl=" + endpoint.BaseUrl +
                    " | Model=" + endpoint.ModelName +
                    " | Profile=" + profileId +
                    " | Source=" + source +
                    " | Overrides=" + BuildApiProfileOverrideSummary(settings, _apiProfileContext);
                throw new Exception(label + " API preflight failed: " + detail);
            }

            _modelConnectivityPreflightPassed = true;
            LocalLogger.AppendBatchLog("[" + label + "] API preflight passed: Auth=" + endpoint.AuthMode + ", BaseUrl=" + endpoint.BaseUrl + ", Model=" + endpoint.ModelName + ", max_tokens=4");
        }

        /// <summary>
        /// 获取当前文档相关的术语库 Provider（如果存在）。
        /// 使用 SDL Trados 的 TerminologyProvider API。
        /// </summary>
        private List<ITerminologyProvider> GetTerminologyProviders()
        {
            // Runs three strategies in turn, each only when the earlier ones found nothing. The
            // first reads the public project termbase configuration. The second reflects through a
            // ProjectConfiguration-like member to its TermbasesProvider. The third searches Sdl
            // objects breadth-first. Any exception is logged and whatever was found is returned;
            // the result may be empty but is never null.
            var providers = new List<ITerminologyProvider>();
            
            try
            {
                var project = Project;
                if (project == null)
                    return providers;

                // 1) 官方公开 API：优先使用项目直接暴露的术语库能力
                TryGetProvidersViaOfficialProjectApi(project, providers);

                // 2) 备用反射链路：保留当前已验证可工作的 ProjectConfiguration/TB Provider 路径
                if (providers.Count == 0)
                {
                    // Looks only at the project's direct properties and fields for a value whose
                    // type name or interface name contains one of these strings.
                    var projectConfig = FindObjectByTypeName(project, new[] { "IProjectConfiguration", "ProjectConfiguration" });
                    if (projectConfig != null)
                    {
                        LocalLogger.AppendBatchLog(L(
                            "[TB] Found ProjectConfiguration: " + projectConfig.GetType().FullName,
                            "[TB] 找到 ProjectConfiguration: " + projectConfig.GetType().FullName));

                        // 通过反射获取 TermbaseConfiguration
                        var tbConfig = GetPropertyOrField(projectConfig, "TermbaseConfiguration");
                        if (tbConfig != null)
                        {
                            LocalLogger.AppendBatchLog(L(
                                "[TB] Found TermbaseConfiguration: " + tbConfig.GetType().FullName,
                                "[TB] 找到 TermbaseConfiguration: " + tbConfig.GetType().FullName));

                            var tbProvider = GetPropertyOrField(tbConfig, "TermbasesProvider");
                            if (tbProvider != null)
                            {
                                LocalLogger.AppendBatchLog(L(
                                    "[TB] Found TermbasesProvider: " + tbProvider.GetType().FullName,
                                    "[TB] 找到 TermbasesProvider: " + tbProvider.GetType().FullName));

                                // The configuration object is passed as well, because its
                                // Termbases list is preferred when GetTermbase is called for each
                                // item.
                                TryCollectProvidersViaProjectTermbaseProvider(tbProvider, tbConfig, providers, "[TB]");
                            }
                        }
                    }
                }

                // 3) 如果仍然找不到，尝试深度搜索嵌套对象（最多访问 30 个对象）
                if (providers.Count == 0)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[TB] Strategy 1 did not retrieve a termbase; trying deep search...",
                        "[TB] 策略1未获取到术语库，尝试深度搜索..."));
                    // Replaces the list instead of appending to it; it is empty at this point.
                    providers = DeepSearchTerminologyProviders(project);
                }

                if (providers.Count == 0)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[TB] Could not retrieve a termbase provider. Project runtime type: " + project.GetType().FullName,
                        "[TB] 未能获取术语库提供者，项目运行时类型: " + project.GetType().FullName));
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L(
                    "[TB] Failed to retrieve termbases: " + ex.Message,
                    "[TB] 获取术语库异常: " + ex.Message));
            }
            
            return providers;
        }

        /// <summary>
        /// Collects providers from a termbase provider object in three stages and stops as soon as
        /// MaxTermProvidersToLoad are held. The stages are GetDefaultTermbase(), then the
        /// provider's Termbases member, then GetTermbase called for each item of a Termbases
        /// collection. Every member is found by name through reflection, so a runtime type without
        /// these members adds nothing.
        /// </summary>
        private void TryCollectProvidersViaProjectTermbaseProvider(object tbProvider, object tbConfig, List<ITerminologyProvider> providers, string logPrefix)
        {
            if (tbProvider == null || providers == null)
            {
                return;
            }

            const System.Reflection.BindingFlags instanceFlags = System.Reflection.BindingFlags.Public |
                                                                 System.Reflection.BindingFlags.NonPublic |
                                                                 System.Reflection.BindingFlags.Instance;

            // 3.1 优先尝试 GetDefaultTermbase
            try
            {
                // Only a parameterless overload is looked up. Its result may be a provider itself
                // or a collection or wrapper, which TryAddProvidersFromResult unwraps.
                var getDefault = tbProvider.GetType().GetMethod("GetDefaultTermbase", instanceFlags, null, Type.EmptyTypes, null);
                if (getDefault != null)
                {
                    var defaultResult = getDefault.Invoke(tbProvider, null);
                    var defaultProvider = defaultResult as ITerminologyProvider;
                    TryAddProvidersFromResult(defaultResult, providers, logPrefix + " Default");
                    if (defaultProvider != null)
                    {
                        LocalLogger.AppendBatchLog(L(
                            logPrefix + " Retrieved default termbase: " + defaultProvider.Name,
                            logPrefix + " 获取默认术语库: " + defaultProvider.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L(
                    logPrefix + " GetDefaultTermbase exception: " + ex.Message,
                    logPrefix + " GetDefaultTermbase 异常: " + ex.Message));
            }

            if (providers.Count >= MaxTermProvidersToLoad)
            {
                return;
            }

            // 3.2 优先尝试一些常见的集合属性，例如 Termbases / TermbasesProvider
            TryAddProvidersFromResult(GetPropertyOrField(tbProvider, "Termbases"), providers, logPrefix + " Termbases");
            if (providers.Count >= MaxTermProvidersToLoad)
            {
                return;
            }

            // 3.3 再尝试逐个枚举 Termbases，并选择真正能 GetTermbase 成功的调用方式
            var enumerableTermbases = (GetPropertyOrField(tbConfig, "Termbases") as System.Collections.IEnumerable) ??
                                      (GetPropertyOrField(tbProvider, "Termbases") as System.Collections.IEnumerable);

            // The configuration's Termbases is tried before the provider's. If neither is
            // enumerable, the per-item stage is skipped.
            if (enumerableTermbases == null)
            {
                LocalLogger.AppendBatchLog(L(
                    logPrefix + " Termbases collection was not found; cannot call GetTermbase for each item.",
                    logPrefix + " 未找到 Termbases 集合，无法逐个调用 GetTermbase"));
                return;
            }

            // Every one-argument GetTermbase overload, public or not, is a candidate, and the loop
            // below tries them in reflection order for each descriptor.
            var getTermbaseMethods = tbProvider.GetType()
                .GetMethods(instanceFlags)
                .Where(m => m.Name == "GetTermbase" && m.GetParameters().Length == 1)
                .ToList();

            if (getTermbaseMethods.Count == 0)
            {
                LocalLogger.AppendBatchLog(L(
                    logPrefix + " No callable GetTermbase(...) method was found.",
                    logPrefix + " 未找到可调用的 GetTermbase(...) 方法"));
                return;
            }

            // Failure logging is capped at three entries for the whole loop, not per descriptor,
            // so a long list of failing termbases does not flood the log.
            int loggedFailures = 0;
            foreach (var tbDescriptor in enumerableTermbases)
            {
                if (providers.Count >= MaxTermProvidersToLoad)
                {
                    return;
                }

                // Becomes true once an overload added a new provider for this descriptor, and then
                // no more overloads are tried. A call that only returns a provider already held
                // leaves it false, so the next overload is tried.
                bool usedCurrentDescriptor = false;
                foreach (var method in getTermbaseMethods)
                {
                    if (providers.Count >= MaxTermProvidersToLoad || usedCurrentDescriptor)
                    {
                        break;
                    }

                    var paramType = method.GetParameters()[0].ParameterType;
                    var argument = BuildGetTermbaseArgument(tbDescriptor, paramType);
                    // A value-type parameter cannot take null, so that overload is skipped.
                    // Reference-type parameters are still invoked with null when no argument could
                    // be built.
                    if (argument == null && paramType.IsValueType)
                    {
                        continue;
                    }

                    try
                    {
                        int providerCountBefore = providers.Count;
                        var result = method.Invoke(tbProvider, new object[] { argument });
                        TryAddProvidersFromResult(result, providers, logPrefix + " " + method.Name);
                        if (providers.Count > providerCountBefore)
                        {
                            usedCurrentDescriptor = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (loggedFailures < 3)
                        {
                            string argText = argument == null ? "null" : argument.ToString();
                            LocalLogger.AppendBatchLog(L(
                                logPrefix + " GetTermbase call failed: " + method.Name + "(" + argText + ") -> " + ex.Message,
                                logPrefix + " GetTermbase 调用失败: " + method.Name + "(" + argText + ") -> " + ex.Message));
                            loggedFailures++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unwraps a reflection result into providers. If the result itself is provider-like, it is
        /// added and nothing else is checked. Otherwise, a non-string collection is enumerated, and
        /// then the result's Termbases, Providers and Items members are enumerated too. Each loop
        /// checks the cap before every item.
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

            // Strings are excluded because they would enumerate as single characters.
            if (result is System.Collections.IEnumerable enumerable &&
                !(result is string))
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

            foreach (var propertyName in new[] { "Termbases", "Providers", "Items" })
            {
                if (providers.Count >= MaxTermProvidersToLoad)
                {
                    break;
                }

                var value = GetPropertyOrField(result, propertyName) as System.Collections.IEnumerable;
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
        /// Returns true when the candidate is a provider or exposes one through one of the listed
        /// members, even if that provider was already in the list and so was not added again. Only
        /// the first matching member is used.
        /// </summary>
        private bool TryAddProviderFromCandidate(object candidate, List<ITerminologyProvider> providers, string logPrefix)
        {
            if (candidate == null || providers == null)
            {
                return false;
            }

            var directProvider = candidate as ITerminologyProvider;
            if (directProvider != null)
            {
                AddTermProviderIfNew(directProvider, providers, logPrefix);
                return true;
            }

            foreach (var propertyName in new[] { "TerminologyProvider", "Provider", "DefaultProvider", "InnerProvider", "Termbase", "ProjectTermbase" })
            {
                var provider = GetPropertyOrField(candidate, propertyName) as ITerminologyProvider;
                if (provider != null)
                {
                    AddTermProviderIfNew(provider, providers, logPrefix);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// List.Contains detects duplicates, so the same provider reached by two paths is kept
        /// once. Name is read inside a try only for the log line; a throwing or blank Name logs as
        /// "(unknown)" or "(empty-name)" and the provider is still kept.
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

            LocalLogger.AppendBatchLog(L(
                logPrefix + " Retrieved termbase: " + providerName,
                logPrefix + " 获取术语库: " + providerName));
        }

        /// <summary>
        /// Turns a termbase descriptor into an argument of the overload's parameter type. The
        /// descriptor itself is used if it already has that type. For string, its Name is used, or
        /// else ToString(). For Uri, the first candidate that parses as an absolute URI is used.
        /// For Guid, the first parseable value of Id, TermbaseId, UniqueId or Guid is used. For
        /// int, the first parseable value of Id, TermbaseId or Index is used. Otherwise the result
        /// is null.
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

            string name = GetPropertyOrField(termbaseDescriptor, "Name") as string;

            // Example: a descriptor with Name "Legal" gives "Legal". With a blank Name it gives
            // descriptor.ToString(), and a null descriptor gives null.
            if (parameterType == typeof(string))
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }

                if (termbaseDescriptor == null)
                {
                    return null;
                }

                return termbaseDescriptor.ToString();
            }

            if (parameterType == typeof(Uri))
            {
                // Candidates come in the order Name, then path-like members, then SettingsXML
                // matches. Each is expanded into file and sdltb/ttb variants, and the first
                // absolute URI is returned. If none parses, the result is null.
                foreach (var rawCandidate in CollectRawTermbaseCandidates(termbaseDescriptor))
                {
                    foreach (var normalized in ExpandPossibleTermbaseUriRawValues(rawCandidate))
                    {
                        Uri uri;
                        if (Uri.TryCreate(normalized, UriKind.Absolute, out uri))
                        {
                            return uri;
                        }
                    }
                }
            }

            if (parameterType == typeof(Guid))
            {
                foreach (var propertyName in new[] { "Id", "TermbaseId", "UniqueId", "Guid" })
                {
                    var value = GetPropertyOrField(termbaseDescriptor, propertyName)?.ToString();
                    Guid guidValue;
                    if (Guid.TryParse(value, out guidValue))
                    {
                        return guidValue;
                    }
                }
            }

            if (parameterType == typeof(int))
            {
                foreach (var propertyName in new[] { "Id", "TermbaseId", "Index" })
                {
                    var value = GetPropertyOrField(termbaseDescriptor, propertyName)?.ToString();
                    int intValue;
                    if (int.TryParse(value, out intValue))
                    {
                        return intValue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gathers raw strings that might locate a termbase, in a fixed order that
        /// BuildGetTermbaseArgument relies on when it takes the first usable one. The order is
        /// Name, then Path, FilePath, Location, Uri, ProviderUri, TermbaseUri and ServerUri, then
        /// values extracted from a SettingsXML string. Nothing is validated here, and a null
        /// descriptor gives an empty list.
        /// </summary>
        private static IEnumerable<string> CollectRawTermbaseCandidates(object termbaseDescriptor)
        {
            var candidates = new List<string>();
            if (termbaseDescriptor == null)
            {
                return candidates;
            }

            string name = GetPropertyOrField(termbaseDescriptor, "Name") as string;
            if (!string.IsNullOrWhiteSpace(name))
            {
                candidates.Add(name);
            }

            foreach (var propertyName in new[] { "Path", "FilePath", "Location", "Uri", "ProviderUri", "TermbaseUri", "ServerUri" })
            {
                var value = GetPropertyOrField(termbaseDescriptor, propertyName)?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    candidates.Add(value);
                }
            }

            string settingsXml = GetPropertyOrField(termbaseDescriptor, "SettingsXML") as string;
            if (!string.IsNullOrWhiteSpace(settingsXml))
            {
                candidates.AddRange(ExtractUriCandidatesFromSettingsXml(settingsXml));
            }

            return candidates;
        }

        /// <summary>
        /// Uses the project's termbase configuration. It logs every configured termbase, returns
        /// early when none is enabled, and tries the configuration's TermbasesProvider member
        /// first. Only if that yields nothing does it build URI candidates from the enabled
        /// termbases and load each through TerminologyProviderManager.Instance, stopping at the
        /// cap. Any exception is logged, and whatever was collected stays in providers for the
        /// caller's next strategy check.
        /// </summary>
        private void TryGetProvidersViaOfficialProjectApi(Sdl.ProjectAutomation.Core.IProject project, List<ITerminologyProvider> providers)
        {
            try
            {
                var termbaseConfiguration = GetProjectTermbaseConfiguration(project);
                if (termbaseConfiguration == null)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[TB] Project API did not return termbase configuration (GetTermbaseConfiguration=null).",
                        "[TB] Project API 未返回术语库配置（GetTermbaseConfiguration=null）"));
                    return;
                }

                // A null Termbases list counts as empty, which gives total=0 and the early return
                // below.
                var termbases = termbaseConfiguration.Termbases ?? new List<Termbase>();
                int enabledCount = termbases.Count(tb => tb != null && tb.Enabled);
                LocalLogger.AppendBatchLog(L(
                    $"[TB] Project API termbase configuration: total={termbases.Count}, enabled={enabledCount}",
                    $"[TB] Project API 术语库配置：总数={termbases.Count}, 启用={enabledCount}"));

                foreach (var tb in termbases.Where(tb => tb != null))
                {
                    LocalLogger.AppendBatchLog(L(
                        $"[TB]   - Configured item: {tb.Name} (Enabled={tb.Enabled})",
                        $"[TB]   - 配置项：{tb.Name} (Enabled={tb.Enabled})"));
                }

                // A configuration with only disabled termbases stops here, and the caller then
                // moves on to its own reflection strategies.
                if (enabledCount == 0)
                {
                    return;
                }

                var tbProvider = GetPropertyOrField(termbaseConfiguration, "TermbasesProvider");
                if (tbProvider != null)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[TB] Project API exposed TermbasesProvider: " + tbProvider.GetType().FullName,
                        "[TB] Project API 暴露 TermbasesProvider: " + tbProvider.GetType().FullName));
                    TryCollectProvidersViaProjectTermbaseProvider(tbProvider, termbaseConfiguration, providers, "[TB] Project API");
                    // Providers found through TermbasesProvider end the method; the URI path runs
                    // only when that path produced none.
                    if (providers.Count > 0)
                    {
                        return;
                    }
                }

                var collectedUriCandidates = new List<Uri>();
                foreach (var termbase in termbases.Where(tb => tb != null && tb.Enabled))
                {
                    collectedUriCandidates.AddRange(CollectProviderUriCandidates(termbaseConfiguration, termbase));
                }

                if (collectedUriCandidates.Count == 0)
                {
                    LocalLogger.AppendBatchLog(L(
                        "[TB] Could not extract a usable provider URI from the termbase configuration.",
                        "[TB] 未从术语库配置提取到可用 Provider URI"));
                    return;
                }

                LocalLogger.AppendBatchLog(L(
                    $"[TB] Project API URI candidates: {collectedUriCandidates.Count}",
                    $"[TB] Project API URI 候选数：{collectedUriCandidates.Count}"));

                // Different termbases or repeated raw values can map to the same URI. Comparing
                // AbsoluteUri case-insensitively loads each URI only once.
                var uniqueUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var terminologyManager = TerminologyProviderManager.Instance;
                int loadFailureCount = 0;
                string firstLoadFailureDetail = string.Empty;
                foreach (Uri providerUri in collectedUriCandidates)
                {
                    if (providerUri == null || !uniqueUris.Add(providerUri.AbsoluteUri))
                    {
                        continue;
                    }

                    try
                    {
                        // A provider already in the list is not added again, and such a hit does
                        // not count toward the cap.
                        var provider = terminologyManager.GetTerminologyProvider(providerUri);
                        if (provider != null && !providers.Contains(provider))
                        {
                            providers.Add(provider);
                            string providerName = GetSafeTermProviderName(provider, providerUri);
                            LocalLogger.AppendBatchLog(L(
                                $"[TB] Project API loaded termbase successfully: {providerName} ({providerUri})",
                                $"[TB] Project API 加载术语库成功：{providerName} ({providerUri})"));
                            if (providers.Count >= MaxTermProvidersToLoad)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception uriEx)
                    {
                        // A failure does not stop the loop. Only the failure count and the first
                        // URI with its message are kept for the summary below.
                        loadFailureCount++;
                        if (string.IsNullOrWhiteSpace(firstLoadFailureDetail))
                        {
                            firstLoadFailureDetail = string.Format("{0} -> {1}", providerUri, uriEx.Message);
                        }
                    }
                }

                if (loadFailureCount > 0)
                {
                    string detail = string.IsNullOrWhiteSpace(firstLoadFailureDetail) ? "N/A" : firstLoadFailureDetail;
                    // The debug log always gets the failure summary. The batch log gets it only
                    // when no provider loaded at all, so a partial success is not reported there
                    // as a problem.
                    LocalLogger.AppendDebugLog(L(
                        $"[TB DEBUG] Project API provider load failed {loadFailureCount} time(s); first example: {detail}",
                        $"[TB DEBUG] Project API Provider 加载失败 {loadFailureCount} 次，首例：{detail}"));
                    if (providers.Count == 0)
                    {
                        LocalLogger.AppendBatchLog(L(
                            $"[TB] Project API provider load failure summary: failures={loadFailureCount}, first example={detail}",
                            $"[TB] Project API Provider 加载失败汇总：失败={loadFailureCount}，首例={detail}"));
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog(L(
                    "[TB] Project API termbase probing exception: " + ex.Message,
                    "[TB] Project API 术语库探测异常: " + ex.Message));
            }
        }

        private static string GetSafeTermProviderName(ITerminologyProvider provider, Uri uri)
        {
            string providerName = string.Empty;
            try
            {
                providerName = provider != null ? provider.Name : null;
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(providerName))
            {
                return providerName.Trim();
            }

            try
            {
                // File URIs use LocalPath, so the drive letter and Windows separators come back;
                // other schemes use AbsolutePath.
                string localPath = uri != null && uri.IsFile ? uri.LocalPath : uri?.AbsolutePath;
                string fileName = Path.GetFileNameWithoutExtension(localPath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return fileName;
                }
            }
            catch
            {
            }

            return "(Unnamed Termbase)";
        }

        /// <summary>
        /// Builds absolute URIs for one configured termbase from three sources: its Name, the raw
        /// candidates (which include Name again), and the configuration's termbase server URI
        /// joined with the escaped name. Each raw value goes through TryAddUriCandidate, so only
        /// values that look like termbase references and parse as absolute URIs remain. Repeats are
        /// left for the caller to remove.
        /// </summary>
        private static IEnumerable<Uri> CollectProviderUriCandidates(TermbaseConfiguration termbaseConfiguration, Termbase termbase)
        {
            var candidates = new List<Uri>();
            if (termbase == null)
            {
                return candidates;
            }

            TryAddUriCandidate(candidates, termbase.Name);

            foreach (string rawCandidate in CollectRawTermbaseCandidates(termbase))
            {
                TryAddUriCandidate(candidates, rawCandidate);
            }

            if (termbaseConfiguration?.TermbaseServerUri != null && !string.IsNullOrWhiteSpace(termbase.Name))
            {
                try
                {
                    // Example: a server URI ending in "/terms/" and the name "My TB" give a URI
                    // ending in "/terms/My%20TB". TrimEnd('/') avoids a double slash before the
                    // name.
                    string combined = termbaseConfiguration.TermbaseServerUri.ToString().TrimEnd('/') + "/" + Uri.EscapeDataString(termbase.Name);
                    TryAddUriCandidate(candidates, combined);
                }
                catch
                {
                }
            }

            return candidates;
        }

        private static IEnumerable<string> ExtractUriCandidatesFromSettingsXml(string settingsXml)
        {
            var candidates = new List<string>();
            if (string.IsNullOrWhiteSpace(settingsXml))
            {
                return candidates;
            }

            // The settings may be stored entity-encoded (for example &lt; and &amp;). Decoding
            // first lets both the regexes and XDocument.Parse see real markup and real URLs.
            string normalized = System.Net.WebUtility.HtmlDecode(settingsXml);

            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                normalized,
                @"[A-Za-z][A-Za-z0-9+\-.]*://[^\s""'<>]+"))
            {
                if (!string.IsNullOrWhiteSpace(match.Value) && IsLikelyTermbaseReference(match.Value))
                {
                    candidates.Add(match.Value);
                }
            }

            // Matching is non-greedy up to the first .sdltb or .ttb. A path such as
            // C:\Terms\Med.sdltb inside a longer attribute is therefore matched without trailing
            // text.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                normalized,
                @"[A-Za-z]:\\[^""<>|]+?\.(sdltb|ttb)"))
            {
                if (!string.IsNullOrWhiteSpace(match.Value) && IsLikelyTermbaseReference(match.Value))
                {
                    candidates.Add(match.Value);
                }
            }

            // Matches UNC paths that start with two backslashes, under the same extension rule.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                normalized,
                @"\\\\[^""<>|]+?\.(sdltb|ttb)"))
            {
                if (!string.IsNullOrWhiteSpace(match.Value) && IsLikelyTermbaseReference(match.Value))
                {
                    candidates.Add(match.Value);
                }
            }

            try
            {
                // Attribute names are matched by substring, so names such as filePath, termbaseUri
                // or ServerLocation qualify; namespace declarations are skipped.
                var xml = System.Xml.Linq.XDocument.Parse(normalized);
                foreach (var attr in xml.Root?.Attributes() ?? Enumerable.Empty<System.Xml.Linq.XAttribute>())
                {
                    if (attr.IsNamespaceDeclaration)
                    {
                        continue;
                    }

                    string name = attr.Name.LocalName;
                    if (name.IndexOf("uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (IsLikelyTermbaseReference(attr.Value))
                        {
                            candidates.Add(attr.Value);
                        }
                    }
                }

                foreach (var element in xml.Descendants())
                {
                    foreach (var attr in element.Attributes())
                    {
                        if (attr.IsNamespaceDeclaration)
                        {
                            continue;
                        }

                        string name = attr.Name.LocalName;
                        if ((name.IndexOf("uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0) &&
                            IsLikelyTermbaseReference(attr.Value))
                        {
                            candidates.Add(attr.Value);
                        }
                    }

                    // Element text is taken only when the element's own name contains uri, path or
                    // location, and it is trimmed before the check.
                    string elementName = element.Name.LocalName;
                    if ((elementName.IndexOf("uri", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         elementName.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         elementName.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0) &&
                        !string.IsNullOrWhiteSpace(element.Value) &&
                        IsLikelyTermbaseReference(element.Value.Trim()))
                    {
                        candidates.Add(element.Value.Trim());
                    }
                }
            }
            catch
            {
            }

            return candidates;
        }
        /// <summary>
        /// Adds every expanded form of the raw value that parses as an absolute URI. Blank input,
        /// or a value that does not look like a termbase reference, adds nothing.
        /// </summary>
        private static void TryAddUriCandidate(List<Uri> candidates, string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            foreach (var expanded in ExpandPossibleTermbaseUriRawValues(rawValue))
            {
                Uri candidate;
                if (Uri.TryCreate(expanded, UriKind.Absolute, out candidate))
                {
                    candidates.Add(candidate);
                }
            }
        }

        private static IEnumerable<string> ExpandPossibleTermbaseUriRawValues(string rawValue)
        {
            var values = new List<string>();
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return values;
            }

            // HTML entities are decoded first, so an encoded value such as one containing &amp; is
            // checked and parsed as real text.
            string normalized = System.Net.WebUtility.HtmlDecode(rawValue.Trim());
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return values;
            }

            if (!IsLikelyTermbaseReference(normalized))
            {
                return values;
            }

            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                string trimmed = value.Trim();
                if (dedup.Add(trimmed))
                {
                    values.Add(trimmed);
                }
            }

            Add(normalized);

            if (Path.IsPathRooted(normalized))
            {
                try
                {
                    var uri = new Uri(normalized);
                    Add(uri.AbsoluteUri);
                }
                catch
                {
                }
            }

            Uri parsed;
            if (Uri.TryCreate(normalized, UriKind.Absolute, out parsed))
            {
                if (parsed.IsFile)
                {
                    Add(parsed.AbsoluteUri);
                    Add("sdltb.file://" + parsed.AbsolutePath);
                    Add("ttb.file://" + parsed.AbsolutePath);
                }
                else if (parsed.Scheme.Equals("sdltb.file", StringComparison.OrdinalIgnoreCase) ||
                         parsed.Scheme.Equals("ttb.file", StringComparison.OrdinalIgnoreCase))
                {
                    Add("file://" + parsed.AbsolutePath);
                }
            }

            return values;
        }

        /// <summary>
        /// Accepts values that contain .sdltb or .ttb anywhere, rooted paths, file URIs, sdltb.file
        /// and ttb.file URIs, and http or https URIs other than the schema-related ones. Everything
        /// else is rejected, relative names included, so a plain termbase name such as "Legal"
        /// never becomes a URI candidate.
        /// </summary>
        private static bool IsLikelyTermbaseReference(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            string value = rawValue.Trim();
            string lower = value.ToLowerInvariant();
            if (lower.Contains(".sdltb") || lower.Contains(".ttb"))
            {
                return true;
            }

            if (Path.IsPathRooted(value))
            {
                return true;
            }

            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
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
                string host = (uri.Host ?? string.Empty).ToLowerInvariant();
                string abs = uri.AbsoluteUri.ToLowerInvariant();
                // Drops URLs whose host or text matches these schema markers, so namespace and
                // schema declarations in SettingsXML are not taken for termbase servers.
                if (host.Contains("w3.org") || abs.Contains("xmlschema"))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads an instance property by exact name, or else a field, including non-public members.
        /// It returns null when the object or name is missing, when no member matches, or when the
        /// getter throws. All the termbase probing reads members through here, so getter failures
        /// become null instead of exceptions.
        /// </summary>
        private static object GetPropertyOrField(object obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name))
                return null;

            var flags = System.Reflection.BindingFlags.Public | 
                       System.Reflection.BindingFlags.NonPublic | 
                       System.Reflection.BindingFlags.Instance;

            var prop = obj.GetType().GetProperty(name, flags);
            if (prop != null)
            {
                try { return prop.GetValue(obj); } catch { }
            }

            var field = obj.GetType().GetField(name, flags);
            if (field != null)
            {
                try { return field.GetValue(obj); } catch { }
            }

            return null;
        }

        /// <summary>
        /// Searches one level only: the root's properties first, then its fields. It returns the
        /// first non-null value whose type name or full name, or one of whose interface names,
        /// contains any of the given strings. Values that throw when read, indexers for example,
        /// are skipped.
        /// </summary>
        private object FindObjectByTypeName(object root, string[] typeNames)
        {
            if (root == null)
                return null;

            var flags = System.Reflection.BindingFlags.Public | 
                       System.Reflection.BindingFlags.NonPublic | 
                       System.Reflection.BindingFlags.Instance;

            // 先检查属性
            foreach (var prop in root.GetType().GetProperties(flags))
            {
                try
                {
                    var value = prop.GetValue(root);
                    if (value == null)
                        continue;

                    foreach (var tn in typeNames)
                    {
                        if (value.GetType().Name.Contains(tn) || value.GetType().FullName.Contains(tn))
                            return value;
                    }

                    // 检查接口
                    foreach (var iface in value.GetType().GetInterfaces())
                    {
                        foreach (var tn in typeNames)
                        {
                            if (iface.Name.Contains(tn))
                                return value;
                        }
                    }
                }
                catch { }
            }

            // 再检查字段
            foreach (var field in root.GetType().GetFields(flags))
            {
                try
                {
                    var value = field.GetValue(root);
                    if (value == null)
                        continue;

                    foreach (var tn in typeNames)
                    {
                        if (value.GetType().Name.Contains(tn) || value.GetType().FullName.Contains(tn))
                            return value;
                    }

                    foreach (var iface in value.GetType().GetInterfaces())
                    {
                        foreach (var tn in typeNames)
                        {
                            if (iface.Name.Contains(tn))
                                return value;
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Walks breadth-first from the root, following only property and field values whose
        /// runtime type's full name starts with "Sdl.". Each object implementing an interface named
        /// IProjectTermbaseProvider is passed to TryCollectProvidersViaProjectTermbaseProvider. The
        /// walk ends when the queue is empty or the provider cap is reached.
        /// </summary>
        private List<ITerminologyProvider> DeepSearchTerminologyProviders(object root)
        {
            var providers = new List<ITerminologyProvider>();
            // visited both prevents cycles and drives the size limit below; the root counts as its
            // first entry.
            var visited = new HashSet<object>();

            var queue = new Queue<object>();
            queue.Enqueue(root);
            visited.Add(root);

            while (queue.Count > 0 && providers.Count < MaxTermProvidersToLoad)
            {
                var current = queue.Dequeue();
                if (current == null)
                    continue;

                // 检查是否是 IProjectTermbaseProvider
                foreach (var iface in current.GetType().GetInterfaces())
                {
                    if (iface.Name == "IProjectTermbaseProvider")
                    {
                        LocalLogger.AppendBatchLog(L(
                            "[TB] Deep search found IProjectTermbaseProvider: " + current.GetType().FullName,
                            "[TB] 深度搜索找到 IProjectTermbaseProvider: " + current.GetType().FullName));

                        // If neither configuration member exists, the provider object itself is
                        // used, so the per-item stage falls back to its own Termbases.
                        var tbObj = GetPropertyOrField(current, "TermbaseConfiguration") ?? GetPropertyOrField(current, "Configuration") ?? current;
                        TryCollectProvidersViaProjectTermbaseProvider(current, tbObj, providers, L("[TB] Deep search", "[TB] 深度搜索"));
                        // Only the first matching interface on each object is processed.
                        break;
                    }
                }

                // 继续搜索 Sdl 子对象（最多访问 30 个对象）
                if (visited.Count < 30)
                {
                    var flags = System.Reflection.BindingFlags.Public | 
                               System.Reflection.BindingFlags.NonPublic | 
                               System.Reflection.BindingFlags.Instance;

                    // The 30-object limit is checked only before an object's members are scanned,
                    // so one object with many Sdl-typed members can push visited past 30. Objects
                    // already queued are still dequeued and checked for the interface.
                    foreach (var prop in current.GetType().GetProperties(flags))
                    {
                        try
                        {
                            // Indexers and write-only properties are skipped, because GetValue
                            // without index arguments cannot read them.
                            if (!prop.CanRead || prop.GetIndexParameters().Length != 0)
                                continue;

                            var value = prop.GetValue(current);
                            if (value != null && !visited.Contains(value) && value.GetType().FullName.StartsWith("Sdl."))
                            {
                                visited.Add(value);
                                queue.Enqueue(value);
                            }
                        }
                        catch { }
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
                        catch { }
                    }
                }
            }

            return providers;
        }

        /// <summary>
        /// 懒加载：只有在需要发送请求时才解析一次术语库（避免每个文件/每句都反射搜索）。
        /// </summary>
        private List<ITerminologyProvider> GetCachedTerminologyProviders()
        {
            // Resolves providers once per task instance. With UseTermbase off, it caches an empty
            // list without probing. Otherwise it runs the full search, keeps only the providers
            // that pass warmup, logs the time taken and caches the result. A null settings object
            // is handled like UseTermbase on.
            if (_termProvidersResolved)
                return _cachedTermProviders;

            var settings = GetSetting<AIBatchSettings>();
            if (settings != null && !settings.UseTermbase)
            {
                _cachedTermProviders = new List<ITerminologyProvider>();
                _termProvidersResolved = true;
                LocalLogger.AppendBatchLog(L(
                    "[TB] Termbase reference is disabled (UseTermbase=False); skipping termbase probing.",
                    "[TB] 已禁用术语库参考（UseTermbase=False），跳过术语库探测"));
                return _cachedTermProviders;
            }

            var swTb = System.Diagnostics.Stopwatch.StartNew();
            _cachedTermProviders = GetTerminologyProviders() ?? new List<ITerminologyProvider>();
            _cachedTermProviders = WarmupTerminologyProviders(_cachedTermProviders);
            swTb.Stop();
            LocalLogger.AppendBatchLog(L(
                $"[Perf] Termbase probing took {swTb.ElapsedMilliseconds}ms (first run only).",
                $"[Perf] 术语库探测耗时：{swTb.ElapsedMilliseconds}ms（仅首次）"));

            _termProvidersResolved = true;
            return _cachedTermProviders;
        }

        /// <summary>
        /// Keeps only providers that can be searched. A provider whose IsInitialized reads false
        /// gets Initialize() called first, and then only providers with SearchEnabled true are
        /// kept. A provider whose checks throw is logged and dropped, and the remaining ones are
        /// still checked.
        /// </summary>
        private List<ITerminologyProvider> WarmupTerminologyProviders(List<ITerminologyProvider> providers)
        {
            var usableProviders = new List<ITerminologyProvider>();
            if (providers == null || providers.Count == 0)
            {
                return usableProviders;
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
                        try { providerName = provider.Name; } catch { }
                        LocalLogger.AppendBatchLog(L(
                            "[TB] Provider search is unavailable; skipped: " + providerName,
                            "[TB] Provider 搜索不可用，已跳过：" + providerName));
                        continue;
                    }

                    usableProviders.Add(provider);
                }
                catch (Exception ex)
                {
                    string providerName = "(Unknown Provider)";
                    try { providerName = provider.Name; } catch { }
                    LocalLogger.AppendBatchLog(L(
                        "[TB] Provider warmup failed; skipped: " + providerName + " -> " + ex.Message,
                        "[TB] Provider 预热失败，已跳过：" + providerName + " -> " + ex.Message));
                }
            }

            return usableProviders;
        }

        /// <summary>
        /// Finds GetTermbaseConfiguration on the project's runtime type by reflection. An overload
        /// taking one bool is preferred and is called with false; otherwise a parameterless
        /// overload is used. A missing method, a result of another type or any exception yields
        /// null, which TryGetProvidersViaOfficialProjectApi logs before returning.
        /// </summary>
        private static Sdl.ProjectAutomation.Core.TermbaseConfiguration GetProjectTermbaseConfiguration(Sdl.ProjectAutomation.Core.IProject project)
        {
            if (project == null)
            {
                return null;
            }

            try
            {
                const System.Reflection.BindingFlags publicInstance = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
                var candidateMethods = project.GetType()
                    .GetMethods(publicInstance)
                    .Where(m => string.Equals(m.Name, "GetTermbaseConfiguration", StringComparison.Ordinal))
                    .ToList();

                var boolSupportedMethod = candidateMethods.FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return parameters.Length == 1 && parameters[0].ParameterType == typeof(bool);
                });

                if (boolSupportedMethod != null)
                {
                    return boolSupportedMethod.Invoke(project, new object[] { false }) as Sdl.ProjectAutomation.Core.TermbaseConfiguration;
                }

                var parameterlessMethod = candidateMethods.FirstOrDefault(m => m.GetParameters().Length == 0);
                if (parameterlessMethod != null)
                {
                    return parameterlessMethod.Invoke(project, null) as Sdl.ProjectAutomation.Core.TermbaseConfiguration;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Treats a provider as initialized unless it has a public IsInitialized that reads false.
        /// A missing property, a null value or any error counts as initialized, so Initialize is
        /// attempted only on an explicit false.
        /// </summary>
        private static bool IsProviderInitialized(ITerminologyProvider provider)
        {
            if (provider == null)
            {
                return false;
            }

            try
            {
                var prop = provider.GetType().GetProperty("IsInitialized", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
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
        /// Calls a public instance Initialize with no arguments if one is found. Any failure is
        /// ignored, including a method that needs arguments or an ambiguous overload set. The
        /// SearchEnabled check in the warmup then decides whether the provider is kept.
        /// </summary>
        private static void TryInitializeProvider(ITerminologyProvider provider)
        {
            if (provider == null)
            {
                return;
            }

            try
            {
                var method = provider.GetType().GetMethod("Initialize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (method != null)
                {
                    method.Invoke(provider, null);
                }
            }
            catch
            {
            }
        }

        public override bool OnFileComplete(Sdl.ProjectAutomation.Core.ProjectFile projectFile, Sdl.FileTypeSupport.Framework.IntegrationApi.IMultiFileConverter multiFileConverter)
        {
            // Cancellation without rollback still returns true. Only a cancel that asked for
            // rollback returns false for the file.
            if (_taskCancellation.IsCancellationRequested && _taskCancellation.IsRollbackRequested)
            {
                LocalLogger.AppendBatchLog("[Batch] OnFileComplete: cancellation with rollback requested, return false.");
                return false;
            }

            // 文件处理成功后返回 true，让宿主把文档模型回写到 SDLXLIFF。
            LocalLogger.AppendBatchLog(L("[DEBUG] OnFileComplete: file processing complete; returning true to force save.", "[DEBUG] OnFileComplete: 文件处理完成，返回 true 强制保存"));
            return true;
        }

        public override void Cancel(bool doRollback)
        {
            // Records the cancel on the shared state before calling the base. Derived tasks
            // reading TaskCancellationState, the token given to the preflight probe and a later
            // OnFileComplete therefore all see it.
            _taskCancellation.Cancel(doRollback);
            LocalLogger.AppendBatchLog($"[Batch] Cancel requested. Rollback={doRollback}");
            base.Cancel(doRollback);
        }

        public override void TaskComplete()
        {
            // Writes the processed and skipped totals and then calls the base TaskComplete. The
            // batch log is flushed last, so the lines logged around the base call are included.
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
