/*
 * Runs a Trados Studio automatic task on bilingual target files and attaches an AI QA processor to
 * each file's converter. ConfigureConverter loads the batch settings and applies local JSON
 * overrides. It applies the feature policy to both the batch and QA settings and rejects the file
 * when the policy lacks the "ai-qa" product. When model checks are on, it requires a configured
 * endpoint and a one-time connectivity probe whose outcome two instance flags keep for the rest of
 * the run. OnInitializeTask starts a run summary that TaskComplete writes out, and termbase
 * providers come from a non-public base method found by reflection.
 */
using Sdl.FileTypeSupport.Framework.IntegrationApi;
using Sdl.ProjectAutomation.AutomaticTasks;
using Sdl.ProjectAutomation.Core;
using Sdl.Terminology.TerminologyProvider.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace IxdeVel.Copilot.TradosStudio
{
    [AutomaticTask(
        "AIHelperLLMQATask",
        "IxdeVel Copilot AI QA",
        "Run IxdeVel Copilot AI-assisted QA after translation and optionally write safe suggestions as tracked changes.",
        GeneratedFileType = AutomaticTaskFileType.BilingualTarget
    )]
    [RequiresSettings(typeof(AIBatchSettings), typeof(AIQABatchSettingsUI))]
    [AutomaticTaskSupportedFileType(AutomaticTaskFileType.BilingualTarget)]
    public class AILLMQATask : AIBatchTask
    {
        /// <summary>
        /// Checked is set before the probe runs, so a probe that throws leaves passed false and
        /// every later file fails at once without probing again.
        /// </summary>
        private bool _apiPreflightChecked;
        private bool _apiPreflightPassed;

        protected override string BatchTaskDisplayName => "IxdeVel Copilot AI QA";

        protected override bool LogFuzzyThreshold => false;

        protected override void OnInitializeTask()
        {
            // The summary store begins before base initialization runs; TaskComplete later writes
            // it for the project.
            AIQARunSummaryStore.BeginRun();
            base.OnInitializeTask();
        }

        protected override void ConfigureConverter(ProjectFile projectFile, IMultiFileConverter multiFileConverter)
        {
            try
            {
                var settings = GetSetting<AIBatchSettings>();
                // The null-conditional call lets a missing settings object reach the explicit
                // exception below instead of a NullReferenceException.
                settings?.ApplyLocalJsonOverrides();
                if (settings == null)
                {
                    throw new Exception("Unable to load AI batch settings.");
                }

                var qaSettings = LLMQASettingsStore.Load();
                var featurePolicy = FeaturePolicyResolver.GetCurrentPolicy(settings);
                // The policy changes both settings objects before RunLlmChecks is read below, so
                // it can affect whether model checks run at all.
                featurePolicy.ApplyToBatchSettings(settings);
                featurePolicy.ApplyToQaSettings(qaSettings);
                if (!featurePolicy.AllowsProduct("ai-qa"))
                {
                    throw new Exception("IxdeVel Copilot AI QA is not included in the current license. Please choose an AI QA or bundle license.");
                }
                LocalLogger.AppendBatchLog("[FeaturePolicy] " + featurePolicy.BuildPolicySummary());
                var llmEnabled = qaSettings.RunLlmChecks;
                // Resolve runs even with model checks off, but the endpoint only has to be
                // configured when llmEnabled is true; otherwise only offline rule checks run.
                var resolvedEndpoint = CommercialAuthResolver.Resolve(settings, llmEnabled, CommercialAuthResolver.DefaultQaTimeoutSeconds);
                if (llmEnabled)
                {
                    if (resolvedEndpoint == null || !resolvedEndpoint.IsConfigured)
                    {
                        throw new Exception("IxdeVel Copilot AI QA is enabled and requires valid access settings. Choose Free/Trial or Licensed access, complete API settings, or disable model checks to run offline rule checks only.");
                    }
                }

                // Its probe happens after the configuration check above and before any file gets a
                // processor.
                EnsureApiPreflightForAiQa(settings, qaSettings);

                string language = TradosLanguageCompat.GetPreferredLanguageName(projectFile.Language, "unknown");
                string projectId = Project?.GetProjectInfo()?.Id.ToString() ?? "unknown";
                string projectName = Project?.GetProjectInfo()?.Name ?? "Unknown Project";
                List<ITerminologyProvider> terminologyProviders = GetCachedTerminologyProvidersForQa(settings);
                LocalLogger.AppendBatchLog($"[AI QA] Attach processor: File={projectFile.Name}, Target={language}");
                var processor = new LLMQABilingualProcessor(settings, projectFile.Name, projectId, projectName, language, terminologyProviders, Project, TaskCancellationState);
                multiFileConverter.AddBilingualProcessor(processor);
                // This is reached only after the processor is attached; any earlier throw marks
                // the file skipped and is rethrown to the task framework.
                MarkFileProcessed();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog($"[AI QA] ConfigureConverter failed: {ex.Message}");
                MarkFileSkipped();
                throw;
            }
        }

        private void EnsureApiPreflightForAiQa(AIBatchSettings settings, LLMQASettings qaSettings)
        {
            // Null QA settings count as model checks off, so no probe is made.
            var llmEnabled = qaSettings?.RunLlmChecks ?? false;
            if (!llmEnabled)
            {
                return;
            }

            if (_apiPreflightChecked)
            {
                if (!_apiPreflightPassed)
                {
                    throw new Exception("IxdeVel Copilot AI QA API preflight failed previously in this run.");
                }
                return;
            }

            _apiPreflightChecked = true;
            if (settings == null)
            {
                throw new Exception("IxdeVel Copilot AI QA API preflight failed: settings is null.");
            }

            // Resolved again with model checks forced on, independent of the endpoint resolved in
            // ConfigureConverter.
            var endpoint = CommercialAuthResolver.Resolve(settings, true, CommercialAuthResolver.DefaultQaTimeoutSeconds);
            if (endpoint == null || !endpoint.IsConfigured)
            {
                throw new Exception("IxdeVel Copilot AI QA API preflight failed: " + (endpoint?.ErrorMessage ?? "access or model API settings are incomplete."));
            }

            // The probe timeout is clamped to 10–30 seconds: an endpoint timeout of 60 gives 30, 5
            // gives 10, and 20 stays 20.
            int timeout = Math.Min(30, Math.Max(10, endpoint.TimeoutSeconds));
            var token = TaskCancellationState != null ? TaskCancellationState.Token : CancellationToken.None;
            // The async probe is awaited synchronously with the task's cancellation token, or none
            // if there is no cancellation state; an exception from it propagates with the passed
            // flag still false.
            var preflight = new LLMApiClient(
                endpoint.ApiKey,
                endpoint.BaseUrl,
                endpoint.ModelName,
                timeout
            ).SendConnectivityProbeAsync(token).GetAwaiter().GetResult();

            if (preflight == null || !preflight.IsSuccess)
            {
                string reason = preflight?.ErrorMessage ?? "No response";
                string selectedProfile = string.IsNullOrWhiteSpace(settings.SelectedApiProfileId) ? "N/A" : settings.SelectedApiProfileId;
                string source = string.IsNullOrWhiteSpace(settings.ApiProfileSelectionSource) ? "Auto" : settings.ApiProfileSelectionSource;
                string overrides = BuildOverrideSummary(settings);
                // The message gives auth mode, base URL, model, profile, selection source and
                // override flags to help diagnose the failure, but not the API key itself.
                throw new Exception("IxdeVel Copilot AI QA API preflight failed: " + reason + " | Auth=" + endpoint.AuthMode + " | BaseUrl=" + endpoint.BaseUrl + " | Model=" + endpoint.ModelName + " | Profile=" + selectedProfile + " | Source=" + source + " | Overrides=" + overrides);
            }

            _apiPreflightPassed = true;
            LocalLogger.AppendBatchLog("[AI QA] API preflight passed: Auth=" + endpoint.AuthMode + ", BaseUrl=" + endpoint.BaseUrl + ", Model=" + endpoint.ModelName + ", max_tokens=4");
        }

        /// <summary>
        /// Lists which profile fields the settings override, joined by slashes: overriding ApiKey
        /// and Timeout gives "ApiKey/Timeout", and no overrides or null settings give "None".
        /// </summary>
        private static string BuildOverrideSummary(AIBatchSettings settings)
        {
            if (settings == null)
            {
                return "None";
            }

            var overrides = new List<string>();
            if (settings.ApiProfileOverrideApiKey)
            {
                overrides.Add("ApiKey");
            }
            if (settings.ApiProfileOverrideBaseUrl)
            {
                overrides.Add("BaseUrl");
            }
            if (settings.ApiProfileOverrideModelName)
            {
                overrides.Add("ModelName");
            }
            if (settings.ApiProfileOverrideRequestTimeoutSeconds)
            {
                overrides.Add("Timeout");
            }

            return overrides.Count == 0 ? "None" : string.Join("/", overrides);
        }

        public override void TaskComplete()
        {
            try
            {
                // A failure writing the summary is only logged, so base.TaskComplete below still
                // runs.
                var summaryPath = AIQARunSummaryStore.WriteProjectSummary(Project?.GetProjectInfo()?.Name ?? "Unknown Project");
                if (!string.IsNullOrWhiteSpace(summaryPath))
                {
                    LocalLogger.AppendBatchLog("[AI QA] Project summary: " + summaryPath);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog("[AI QA] Project summary skipped: " + ex.Message);
            }

            base.TaskComplete();
        }

        /// <summary>
        /// Returns an empty list when termbases are off, so the processor always gets a non-null
        /// list.
        /// </summary>
        private List<ITerminologyProvider> GetCachedTerminologyProvidersForQa(AIBatchSettings settings)
        {
            if (settings == null || !settings.UseTermbase)
            {
                return new List<ITerminologyProvider>();
            }

            try
            {
                // The provider cache is reached by reflection on AIBatchTask; if the method is not
                // found, returns another type, or throws, QA continues with no termbase providers.
                var method = typeof(AIBatchTask).GetMethod("GetCachedTerminologyProviders", BindingFlags.Instance | BindingFlags.NonPublic);
                var result = method == null ? null : method.Invoke(this, null) as List<ITerminologyProvider>;
                return result ?? new List<ITerminologyProvider>();
            }
            catch (Exception ex)
            {
                LocalLogger.AppendBatchLog("[AI QA] Termbase discovery skipped: " + ex.Message);
                return new List<ITerminologyProvider>();
            }
        }
    }
}
