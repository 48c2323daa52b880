/*
 * Audits one translation unit by sending it to an OpenAI-style chat completions endpoint and
 * turning the model's JSON reply into a finding, or into null when there is nothing to report.
 * AuditAsync normalizes and validates the config. It then gathers up to three similar past
 * false-positive examples and style/terminology context, builds the system and user prompts, and
 * posts the request. It retries with growing delays on transient HTTP codes, timeouts and network
 * errors. The reply's assistant content is cut down to its JSON object, dropped if it talks about
 * manipulating native tags, and mapped to a general LLM finding or a Local QA review finding.
 * TestConnectionAsync shares the validation, endpoint and header logic but sends a single tiny
 * request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Application;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    public sealed class TmCleanerLlmAuditService : ITmCleanerLlmAuditService
    {
        private readonly ITmCleanerFalsePositiveStore _falsePositiveStore;
        private readonly TmCleanerGuideTermConfigStore _guideTermConfigStore;
        /// <summary>
        /// Flag used with Interlocked.Exchange: 0 until the first send, then 1, so each instance
        /// calls HttpClientManager.Initialize at most once, even when audits run concurrently.
        /// </summary>
        private int _httpClientInitialized;

        /// <summary>
        /// Falls back to the SQLite false-positive store, the same store the other constructor uses
        /// when it is passed null.
        /// </summary>
        public TmCleanerLlmAuditService()
            : this(new TmCleanerFalsePositiveSqliteStore())
        {
        }

        public TmCleanerLlmAuditService(ITmCleanerFalsePositiveStore falsePositiveStore)
        {
            // The null fallback means _falsePositiveStore is never null, so AuditAsync calls it
            // without a check.
            _falsePositiveStore = falsePositiveStore ?? new TmCleanerFalsePositiveSqliteStore();
            _guideTermConfigStore = new TmCleanerGuideTermConfigStore();
        }

        public async Task<TmCleanerFinding> AuditAsync(
            TmCleanerAuditItem item,
            TmCleanerApiConfig config,
            string tmPath,
            CancellationToken cancellationToken,
            Action<string> monitorLog = null)
        {
            // Prompt building and finding conversion dereference the item directly, so a null item
            // is rejected before any network work.
            if (item == null)
            {
                throw new InvalidOperationException("Audit item is required.");
            }

            // When config is non-null, Normalize runs on the caller's own object, so any changes
            // it makes stay visible to the caller after the audit.
            TmCleanerApiConfig safeConfig = config ?? new TmCleanerApiConfig();
            safeConfig.Normalize();
            if (string.IsNullOrWhiteSpace(safeConfig.ModelName))
            {
                throw new InvalidOperationException("TM Cleaner model name is required.");
            }

            string validationError;
            if (!safeConfig.TryValidateBaseUrl(out validationError))
            {
                throw new InvalidOperationException(validationError);
            }

            // Must run before the first use of HttpClientManager.Instance below.
            EnsureHttpClientInitialized();
            string endpoint = BuildChatCompletionsEndpoint(safeConfig.BaseUrl);

            // The resolved code is used twice: in the runtime output rule on the system prompt,
            // and to pick Chinese or English labels for the few-shot block.
            string reasonLanguageCode = TmCleanerApiConfig.ResolveEffectiveReasonLanguage(safeConfig.ReasonLanguage);
            bool isChinese = TmCleanerApiConfig.IsChineseReasonLanguage(reasonLanguageCode);
            string systemPrompt = AppendReasonLanguageInstruction(
                safeConfig.CustomSystemPrompt ?? TmCleanerApiConfig.DefaultSystemPrompt(),
                reasonLanguageCode);
            // The result's Count is read without a null check, so the store must return an empty
            // list rather than null when nothing matches.
            IReadOnlyList<TmCleanerFewShotExample> fewShotExamples = _falsePositiveStore.FindSimilarExamples(
                tmPath,
                item,
                maxCount: 3,
                referenceMode: safeConfig.LearningReferenceMode);
            if (fewShotExamples.Count > 0)
            {
                monitorLog?.Invoke("Few-shot 命中 " + fewShotExamples.Count.ToString(CultureInfo.InvariantCulture) + " 条历史误报示例。");
            }
            else
            {
                monitorLog?.Invoke("Few-shot 未命中历史误报示例。");
            }

            string styleContext = string.Empty;
            try
            {
                styleContext = _guideTermConfigStore.BuildPromptContext(
                    item.Source,
                    item.Target,
                    maxStyleGuides: 5,
                    maxTerms: 20);
            }
            catch
            {
                // Style/terminology guidance is non-critical; an audit must never fail because the
                // guide store is temporarily unavailable.
                styleContext = string.Empty;
            }

            string userPrompt = BuildUserPrompt(
                safeConfig.CustomUserPrompt,
                item,
                fewShotExamples,
                reasonLanguageCode,
                styleContext,
                isChinese);

            // The body is serialized once and reused for every retry, so all attempts send
            // identical content.
            string requestJson = BuildRequestJson(
                safeConfig.ModelName,
                systemPrompt,
                userPrompt);

            // One first try plus MaxRetries retries, never fewer than one attempt: MaxRetries 2
            // gives 3 attempts, and 0 or a negative value gives 1.
            int attempts = Math.Max(1, safeConfig.MaxRetries + 1);
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Log label such as "2/3", meaning attempt 2 of 3.
                string attemptTag = attempt.ToString(CultureInfo.InvariantCulture) + "/" +
                    attempts.ToString(CultureInfo.InvariantCulture);
                try
                {
                    // The timeout is per attempt. Linking it with the caller's token lets either
                    // one abort the send, and the catch filter below tells them apart.
                    using (CancellationTokenSource timeoutCts = HttpClientManager.CreateTimeoutToken(safeConfig.TimeoutSeconds))
                    using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken))
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                    {
                        // A new HttpRequestMessage is built on each pass because HttpClient
                        // refuses to send the same request message twice.
                        request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                        if (!string.IsNullOrWhiteSpace(safeConfig.ApiKey))
                        {
                            // The header is sent only when a key is configured, so keyless local
                            // endpoints still work. Trimming drops stray whitespace pasted around
                            // the key.
                            request.Headers.Authorization = new AuthenticationHeaderValue(
                                "Bearer",
                                safeConfig.ApiKey.Trim());
                        }

                        using (HttpResponseMessage response = await HttpClientManager.Instance
                                   .SendAsync(request, linkedCts.Token)
                                   .ConfigureAwait(false))
                        {
                            // The body is read before the status check so that failures can quote
                            // it in the log or exception.
                            string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                // Parse errors raised here are not caught by the handlers below,
                                // so a malformed reply fails the audit at once and is not retried.
                                return ConvertResponseToFinding(item, responseBody);
                            }

                            int statusInt = (int)response.StatusCode;
                            string bodyHint = Truncate(responseBody, 300);
                            // Only transient codes are retried, and never on the last attempt.
                            // Codes such as 400, 401 or 404 go straight to the exception below.
                            if (attempt < attempts && IsTransientStatusCode(response.StatusCode))
                            {
                                int backoffMs = ComputeBackoffMs(attempt);
                                monitorLog?.Invoke(
                                    "LLM 请求失败（可重试）HTTP " +
                                    statusInt.ToString(CultureInfo.InvariantCulture) +
                                    "，第 " + attemptTag + " 次，" +
                                    (backoffMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) +
                                    "s 后重试。");
                                // The delay observes only the caller's token. Cancellation here
                                // propagates as OperationCanceledException, because the filter
                                // below rejects it.
                                await Task.Delay(backoffMs, cancellationToken).ConfigureAwait(false);
                                continue;
                            }

                            throw new InvalidOperationException(
                                "LLM API returned " + statusInt.ToString(CultureInfo.InvariantCulture) +
                                ": " + bodyHint);
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter lets caller cancellation pass through unchanged, so reaching this
                    // handler means the per-attempt timeout fired.
                    if (attempt >= attempts)
                    {
                        throw new InvalidOperationException("LLM request timed out after retries.");
                    }

                    int backoffMs = ComputeBackoffMs(attempt);
                    monitorLog?.Invoke(
                        "LLM 请求超时，第 " + attemptTag + " 次，" +
                        (backoffMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) +
                        "s 后重试。");
                    await Task.Delay(backoffMs, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException httpEx)
                {
                    // Connection and transport failures are retried on the same schedule as
                    // timeouts. On the last attempt they are wrapped, and the original is kept as
                    // the inner exception.
                    if (attempt >= attempts)
                    {
                        throw new InvalidOperationException("LLM network failure: " + httpEx.Message, httpEx);
                    }

                    int backoffMs = ComputeBackoffMs(attempt);
                    monitorLog?.Invoke(
                        "LLM 网络异常，第 " + attemptTag + " 次，" +
                        (backoffMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) +
                        "s 后重试。");
                    await Task.Delay(backoffMs, cancellationToken).ConfigureAwait(false);
                }
            }

            // Every final attempt either returns or throws inside the loop. This statement gives
            // the method a terminal path after the loop.
            throw new InvalidOperationException("LLM request failed without a terminal error.");
        }

        /// <summary>
        /// Makes a single attempt with no retries, and only the HTTP status is checked; the reply
        /// body is used only to describe a failure.
        /// </summary>
        public async Task<string> TestConnectionAsync(
            TmCleanerApiConfig config,
            CancellationToken cancellationToken,
            Action<string> monitorLog = null)
        {
            TmCleanerApiConfig safeConfig = config ?? new TmCleanerApiConfig();
            safeConfig.Normalize();
            if (string.IsNullOrWhiteSpace(safeConfig.ModelName))
            {
                throw new InvalidOperationException("TM Cleaner model name is required.");
            }

            string validationError;
            if (!safeConfig.TryValidateBaseUrl(out validationError))
            {
                throw new InvalidOperationException(validationError);
            }

            EnsureHttpClientInitialized();
            string endpoint = BuildChatCompletionsEndpoint(safeConfig.BaseUrl);
            string requestJson = BuildConnectionTestRequestJson(safeConfig.ModelName);
            monitorLog?.Invoke("正在测试 LLM 连通性：" + endpoint);
            // The timeout is clamped to 10–30 seconds, so a configured 60 becomes 30 and a
            // configured 5 becomes 10.
            using (CancellationTokenSource timeoutCts = HttpClientManager.CreateTimeoutToken(
                       Math.Min(30, Math.Max(10, safeConfig.TimeoutSeconds))))
            using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                       timeoutCts.Token,
                       cancellationToken))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(safeConfig.ApiKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer",
                        safeConfig.ApiKey.Trim());
                }

                using (HttpResponseMessage response = await HttpClientManager.Instance
                           .SendAsync(request, linkedCts.Token)
                           .ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException(
                            "LLM API returned " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) +
                            ": " + Truncate(responseBody, 300));
                    }

                    // Returns a human-readable success message that carries the status code and
                    // model name.
                    return "LLM 连通成功，HTTP " +
                        ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) +
                        "，模型=" + safeConfig.ModelName + "。";
                }
            }
        }

        private void EnsureHttpClientInitialized()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and
            // initializes; every later caller sees 1.
            if (Interlocked.Exchange(ref _httpClientInitialized, 1) == 0)
            {
                HttpClientManager.Initialize();
            }
        }

        /// <summary>
        /// Appends the chat completions path unless it is already present: a base ending in /v1
        /// becomes .../v1/chat/completions, and a base that already ends in /chat/completions (in
        /// any case) is returned as normalized.
        /// </summary>
        private static string BuildChatCompletionsEndpoint(string baseUrl)
        {
            string normalized = TmCleanerApiConfig.NormalizeBaseUrl(baseUrl);
            if (normalized.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return normalized + "/chat/completions";
        }

        /// <summary>
        /// Fills the user template's placeholders, then appends or prepends anything the template
        /// did not place itself: language direction, style context, few-shot examples, tag context,
        /// and Local QA findings.
        /// </summary>
        private static string BuildUserPrompt(
            string template,
            TmCleanerAuditItem item,
            IReadOnlyList<TmCleanerFewShotExample> fewShotExamples,
            string reasonLanguage,
            string styleTerminologyContext,
            bool chinese)
        {
            // A blank custom template falls back to the default user prompt.
            string basePrompt = string.IsNullOrWhiteSpace(template)
                ? TmCleanerApiConfig.DefaultUserPrompt()
                : template;
            string fewShotText = BuildFewShotText(fewShotExamples, chinese);
            string effectiveReasonLanguage = TmCleanerApiConfig.ResolveEffectiveReasonLanguage(reasonLanguage);
            string safeStyleContext = styleTerminologyContext ?? string.Empty;
            string tagContext = TmCleanerSegmentProjectionService.BuildPromptTagContext(item);
            string languageDirection = BuildLanguageDirectionPromptText(item);
            string sourceLanguage = BuildPromptLanguageName(item != null ? item.SourceCulture : string.Empty, "source");
            string targetLanguage = BuildPromptLanguageName(item != null ? item.TargetCulture : string.Empty, "target");
            // Each placeholder is replaced wherever it occurs. Null item fields become empty
            // strings, so no literal placeholder is left for a field that is missing.
            string prompt = basePrompt
                .Replace("${source}", item.Source ?? string.Empty)
                .Replace("${target}", item.Target ?? string.Empty)
                .Replace("${tu_id}", item.TuId ?? string.Empty)
                .Replace("${source_language}", sourceLanguage)
                .Replace("${target_language}", targetLanguage)
                .Replace("${source_culture}", item.SourceCulture ?? string.Empty)
                .Replace("${target_culture}", item.TargetCulture ?? string.Empty)
                .Replace("${language_direction}", languageDirection)
                .Replace("${reason_language}", effectiveReasonLanguage)
                .Replace("${style_terminology_context}", safeStyleContext)
                .Replace("${few_shot_false_positive_examples}", fewShotText)
                .Replace("${tag_context}", tagContext)
                .Replace("${source_tag_context}", TmCleanerSegmentProjectionService.BuildPromptSafeTagContextJson(item.SourceTagContextJson))
                .Replace("${target_tag_context}", TmCleanerSegmentProjectionService.BuildPromptSafeTagContextJson(item.TargetTagContextJson));

            // Prepends a line such as "TM language direction: German (Germany) (de-DE) -> English
            // (United States) (en-US). ..." unless the filled prompt already states the direction
            // or shows both culture codes.
            if (!string.IsNullOrWhiteSpace(languageDirection) &&
                !PromptAlreadyIncludesLanguageDirection(prompt, item))
            {
                prompt = languageDirection + Environment.NewLine + Environment.NewLine + prompt;
            }

            // This checks the original template, not the filled prompt. When the placeholder was
            // there, the context already sits inline; otherwise non-empty context is appended
            // after a blank line.
            if (basePrompt.IndexOf("${style_terminology_context}", StringComparison.Ordinal) >= 0)
            {
                prompt = prompt.Replace("${style_terminology_context}", safeStyleContext);
            }
            else if (!string.IsNullOrWhiteSpace(safeStyleContext))
            {
                prompt = prompt + Environment.NewLine + Environment.NewLine + safeStyleContext;
            }

            // Uses the same template check as the style context: examples are placed inline when
            // the template asks for them, and appended otherwise.
            if (basePrompt.IndexOf("${few_shot_false_positive_examples}", StringComparison.Ordinal) >= 0)
            {
                prompt = prompt.Replace("${few_shot_false_positive_examples}", fewShotText);
            }
            else if (!string.IsNullOrWhiteSpace(fewShotText))
            {
                prompt = prompt + Environment.NewLine + Environment.NewLine + fewShotText;
            }

            if (basePrompt.IndexOf("${tag_context}", StringComparison.Ordinal) >= 0)
            {
                prompt = prompt.Replace("${tag_context}", tagContext);
            }
            else if (!string.IsNullOrWhiteSpace(tagContext))
            {
                // Appended tag context gets a label so the model can tell it apart from the
                // segment text.
                prompt = prompt + Environment.NewLine + Environment.NewLine +
                    "RWS native tag context:" + Environment.NewLine + tagContext;
            }

            // In Local QA review mode, the findings JSON is appended verbatim. The instructions
            // that follow limit the model to confirming or rejecting those findings, which
            // ConvertLocalQaReviewResponseToFinding then maps.
            if (!string.IsNullOrWhiteSpace(item.LocalQaFindingsJson))
            {
                prompt = prompt
                    + Environment.NewLine
                    + Environment.NewLine
                    + "Local QA deterministic findings to verify:"
                    + Environment.NewLine
                    + item.LocalQaFindingsJson
                    + Environment.NewLine
                    + "Your task is not to run a general LLM QA pass. Verify only the listed Local QA findings against the source and target. Return is_error=true only when at least one listed Local QA finding is a real delivery issue. If every listed Local QA item is a false positive, acceptable localization, or style-only difference, return is_error=false and explain briefly in reason. If is_error=true, mention the confirmed Local QA rule ids in reason.";
            }

            return prompt;
        }

        /// <summary>
        /// Returns empty only when both cultures fall back to the placeholder words. If just one
        /// culture is missing, the sentence still appears, with "source" or "target" standing in
        /// for it.
        /// </summary>
        private static string BuildLanguageDirectionPromptText(TmCleanerAuditItem item)
        {
            string sourceLanguage = BuildPromptLanguageName(item != null ? item.SourceCulture : string.Empty, "source");
            string targetLanguage = BuildPromptLanguageName(item != null ? item.TargetCulture : string.Empty, "target");
            if (string.Equals(sourceLanguage, "source", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(targetLanguage, "target", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return "TM language direction: " + sourceLanguage + " -> " + targetLanguage +
                ". Evaluate the target strictly as " + targetLanguage +
                ", not as a guessed or neighboring language.";
        }

        /// <summary>
        /// Maps a culture code to a display name: "fr-FR" becomes "French (France) (fr-FR)". An
        /// unknown code makes GetCultureInfo throw and is returned as typed, and a blank code
        /// returns the fallback.
        /// </summary>
        private static string BuildPromptLanguageName(string cultureName, string fallback)
        {
            string normalized = (cultureName ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(normalized);
                string englishName = culture.EnglishName ?? string.Empty;
                return string.IsNullOrWhiteSpace(englishName)
                    ? culture.Name
                    : englishName + " (" + culture.Name + ")";
            }
            catch
            {
                return normalized;
            }
        }

        /// <summary>
        /// Heuristic check: true if the marker phrase is present, or if both culture codes appear
        /// anywhere in the prompt, case-insensitively. A template using ${source_culture} and
        /// ${target_culture} therefore suppresses the prepended direction line.
        /// </summary>
        private static bool PromptAlreadyIncludesLanguageDirection(string prompt, TmCleanerAuditItem item)
        {
            string safePrompt = prompt ?? string.Empty;
            if (safePrompt.IndexOf("TM language direction", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            string sourceCulture = item == null ? string.Empty : (item.SourceCulture ?? string.Empty);
            string targetCulture = item == null ? string.Empty : (item.TargetCulture ?? string.Empty);
            return !string.IsNullOrWhiteSpace(sourceCulture) &&
                !string.IsNullOrWhiteSpace(targetCulture) &&
                safePrompt.IndexOf(sourceCulture, StringComparison.OrdinalIgnoreCase) >= 0 &&
                safePrompt.IndexOf(targetCulture, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Skips appending when the prompt already mentions both "reason" and the language name. In
        /// that case the native-tag rules contained in the instruction are not added either.
        /// </summary>
        private static string AppendReasonLanguageInstruction(string systemPrompt, string reasonLanguage)
        {
            string safeSystemPrompt = systemPrompt ?? string.Empty;
            string effectiveLanguage = TmCleanerApiConfig.ResolveEffectiveReasonLanguage(reasonLanguage);
            string languageInstruction =
                "Runtime output rule: write the JSON field 'reason' in " + effectiveLanguage +
                ". Keep 'suggested_fix' as the corrected target text only, without explanations. RWS native tags are protected controls, not literal text. Text-equivalent native tags are semantic content and must be considered through textEquivalent values; formatting/structural tags are not defects by themselves. Do not recommend deleting, adding, moving, exposing, or converting native tags. Do not output raw native tag markup or tag placeholders in reason or suggested_fix.";
            if (safeSystemPrompt.IndexOf("reason", StringComparison.OrdinalIgnoreCase) >= 0 &&
                safeSystemPrompt.IndexOf(effectiveLanguage, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return safeSystemPrompt;
            }

            return safeSystemPrompt.TrimEnd() + Environment.NewLine + languageInstruction;
        }

        /// <summary>
        /// Renders the examples as a text block with Chinese or English labels. A null list gives
        /// an empty string, so BuildUserPrompt neither places nor appends a block.
        /// </summary>
        private static string BuildFewShotText(IReadOnlyList<TmCleanerFewShotExample> examples, bool chinese)
        {
            if (examples == null || examples.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(chinese
                ? "历史误报示例（遇到相似情况时不要过度报告）："
                : "Historical likely-false-positive examples (do not over-report similar cases):");
            sb.AppendLine(chinese
                ? "说明：学习库仅供参考，不能替代本次判断。"
                : "Note: learning-store examples are reference only and must not replace the current judgment.");
            for (int i = 0; i < examples.Count; i++)
            {
                // Null entries are replaced by an empty example, so each one still renders with
                // "N/A" as its rule and empty texts, instead of throwing.
                TmCleanerFewShotExample example = examples[i] ?? new TmCleanerFewShotExample();
                // Produces a header such as "Example 1: rule=Punctuation, similarity=0.87".
                // Numbering starts at 1, and similarity always shows two decimals in invariant
                // culture.
                sb.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    chinese ? "示例 {0}: 规则={1}, 相似度={2}" : "Example {0}: rule={1}, similarity={2}",
                    i + 1,
                    string.IsNullOrWhiteSpace(example.RuleId) ? "N/A" : example.RuleId,
                    example.Similarity.ToString("0.00", CultureInfo.InvariantCulture)));
                sb.AppendLine((chinese ? "源文：" : "Source: ") + (example.Source ?? string.Empty));
                sb.AppendLine((chinese ? "译文：" : "Target: ") + (example.Target ?? string.Empty));
                sb.AppendLine((chinese ? "忽略原因：" : "Why ignored: ") + (example.Reason ?? string.Empty));
            }

            // Trim removes the final line break left by AppendLine.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Building through JObject escapes quotes and line breaks in the prompts. Temperature 0
        /// asks the model for its least random output.
        /// </summary>
        private static string BuildRequestJson(
            string modelName,
            string systemPrompt,
            string userPrompt)
        {
            JObject root = new JObject
            {
                ["model"] = modelName ?? string.Empty,
                ["temperature"] = 0,
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "system",
                        ["content"] = systemPrompt ?? string.Empty
                    },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = userPrompt ?? string.Empty
                    }
                }
            };

            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// max_tokens 4 keeps the test call small, since only the HTTP status matters.
        /// </summary>
        private static string BuildConnectionTestRequestJson(string modelName)
        {
            JObject root = new JObject
            {
                ["model"] = modelName ?? string.Empty,
                ["temperature"] = 0,
                ["max_tokens"] = 4,
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = "Return OK."
                    }
                }
            };

            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns null when there is nothing to record. The tag-manipulation check runs before the
        /// review-mode branch, so such replies yield null even in Local QA review mode.
        /// </summary>
        private static TmCleanerFinding ConvertResponseToFinding(TmCleanerAuditItem item, string responseBody)
        {
            JObject payload = JObject.Parse(ExtractJsonObject(ExtractAssistantContent(responseBody)));
            // A missing or unparsable is_error reads as false, which ends a normal audit with no
            // finding.
            bool isError = ReadBool(payload, "is_error", false);
            if (ContainsNativeTagManipulationOutput(payload))
            {
                return null;
            }

            if (item != null && item.LocalQaReviewMode)
            {
                return ConvertLocalQaReviewResponseToFinding(item, payload, isError);
            }

            if (!isError)
            {
                return null;
            }

            // A blank error_type becomes the rule id "LLM", and any other value is trimmed and
            // used as both rule id and category input.
            string errorType = ReadString(payload, "error_type", "LLM");
            // A missing score reads as 0. Since scores of 2 or less map to High severity, an LLM
            // error without a score is reported as High.
            int score = ReadInt(payload, "score", 0);
            string ruleId = string.IsNullOrWhiteSpace(errorType) ? "LLM" : errorType.Trim();
            string category = TmCleanerFindingCategoryNormalizer.Normalize(ruleId, ruleId, "LLM");
            // The key has the form "LLM|<TuId>|<number>", where the number is the absolute hash of
            // the TU id, rule id and reason. The same three values give the same key within a
            // process.
            string findingKey = "LLM|" + (item.TuId ?? string.Empty) + "|" +
                Math.Abs((item.TuId + "|" + ruleId + "|" + ReadString(payload, "reason", string.Empty)).GetHashCode())
                    .ToString(CultureInfo.InvariantCulture);

            // A schema version of 0 or less is recorded as 1.
            return new TmCleanerFinding
            {
                FindingKey = findingKey,
                TuId = item.TuId ?? string.Empty,
                TuGuid = item.TuGuid ?? string.Empty,
                Origin = "LLM",
                RuleId = ruleId,
                Category = category,
                Severity = score <= 2 ? TmCleanerFindingSeverity.High : TmCleanerFindingSeverity.Medium,
                Source = item.Source ?? string.Empty,
                Target = item.Target ?? string.Empty,
                SourceCulture = item.SourceCulture ?? string.Empty,
                TargetCulture = item.TargetCulture ?? string.Empty,
                SourceTagContextJson = item.SourceTagContextJson ?? string.Empty,
                TargetTagContextJson = item.TargetTagContextJson ?? string.Empty,
                TagProjectionSchemaVersion = item.TagProjectionSchemaVersion <= 0 ? 1 : item.TagProjectionSchemaVersion,
                Reason = ReadString(payload, "reason", string.Empty),
                Suggestion = ReadString(payload, "suggested_fix", string.Empty),
                Status = TmCleanerFindingStatus.Open
            };
        }

        /// <summary>
        /// Always returns a finding, so the model's verdict is stored either way. A confirmed
        /// verdict becomes an Open, Medium LocalQaConfirmed finding; a rejection becomes a Skipped,
        /// Low LocalQaFalsePositive one. The reviewed findings JSON is kept as evidence.
        /// </summary>
        private static TmCleanerFinding ConvertLocalQaReviewResponseToFinding(
            TmCleanerAuditItem item,
            JObject payload,
            bool isError)
        {
            // The key depends only on the TU id and the findings JSON, so re-reviewing the same
            // findings for the same unit gives the same key, whatever the verdict or reason.
            string localFingerprint = Math.Abs((item.TuId + "|" + (item.LocalQaFindingsJson ?? string.Empty)).GetHashCode())
                .ToString(CultureInfo.InvariantCulture);
            string findingKey = "LocalQAReview|" + (item.TuId ?? string.Empty) + "|" + localFingerprint;
            return new TmCleanerFinding
            {
                FindingKey = findingKey,
                TuId = item.TuId ?? string.Empty,
                TuGuid = item.TuGuid ?? string.Empty,
                Origin = "LocalQAReview",
                RuleId = isError ? "LocalQaConfirmed" : "LocalQaFalsePositive",
                Category = TmCleanerFindingCategoryNormalizer.Normalize("AI Local QA Review", null, null),
                Severity = isError ? TmCleanerFindingSeverity.Medium : TmCleanerFindingSeverity.Low,
                Source = item.Source ?? string.Empty,
                Target = item.Target ?? string.Empty,
                SourceCulture = item.SourceCulture ?? string.Empty,
                TargetCulture = item.TargetCulture ?? string.Empty,
                SourceTagContextJson = item.SourceTagContextJson ?? string.Empty,
                TargetTagContextJson = item.TargetTagContextJson ?? string.Empty,
                TagProjectionSchemaVersion = item.TagProjectionSchemaVersion <= 0 ? 1 : item.TagProjectionSchemaVersion,
                Reason = ReadString(
                    payload,
                    "reason",
                    isError
                        ? "LLM confirmed at least one Local QA finding."
                        : "LLM marked the listed Local QA findings as false positives."),
                Suggestion = ReadString(payload, "suggested_fix", string.Empty),
                Evidence = item.LocalQaFindingsJson ?? string.Empty,
                Status = isError
                    ? TmCleanerFindingStatus.Open
                    : TmCleanerFindingStatus.Skipped
            };
        }

        /// <summary>
        /// True when the reply contains literal tag markup, or when it mentions protected tags
        /// together with an action verb. For example, "remove the native tag" matches "native tag"
        /// plus "remove". Chinese tag and verb keywords are also checked by plain substring search.
        /// </summary>
        private static bool ContainsNativeTagManipulationOutput(JObject payload)
        {
            string combined = string.Join(
                Environment.NewLine,
                new[]
                {
                    ReadString(payload, "error_type", string.Empty),
                    ReadString(payload, "reason", string.Empty),
                    ReadString(payload, "suggested_fix", string.Empty)
                });

            if (NativeTagMarkerRegex.IsMatch(combined) || ProtectedTagTokenRegex.IsMatch(combined))
            {
                return true;
            }

            bool mentionsProtectedTags = ProtectedTagMentionRegex.IsMatch(combined)
                || combined.IndexOf("标签", StringComparison.Ordinal) >= 0
                || combined.IndexOf("原生 Tag", StringComparison.OrdinalIgnoreCase) >= 0;
            return mentionsProtectedTags
                && (TagManipulationVerbRegex.IsMatch(combined)
                    || combined.IndexOf("删除", StringComparison.Ordinal) >= 0
                    || combined.IndexOf("移除", StringComparison.Ordinal) >= 0
                    || combined.IndexOf("移动", StringComparison.Ordinal) >= 0
                    || combined.IndexOf("转换", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Matches numbered tag markup such as &lt;1&gt;, &lt;/2&gt;, &lt;3/&gt; or &lt; 1
        /// id=x&gt;. Zero is excluded, and the lookahead rejects forms like &lt;12a&gt;.
        /// </summary>
        private static readonly Regex NativeTagMarkerRegex = new Regex(
            @"<\s*/?\s*[1-9]\d*(?=\s|/|>)[^>]*>",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches bracketed tokens such as [T1] or [/t12], in any case.
        /// </summary>
        private static readonly Regex ProtectedTagTokenRegex = new Regex(
            @"\[/?T\d+\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a tag phrase as whole words, with an optional plural "s".
        /// </summary>
        private static readonly Regex ProtectedTagMentionRegex = new Regex(
            @"\b(native\s+tag|rws\s+tag|tag\s+placeholder|protected\s+tag|tag\s+token|tag\s+marker)s?\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Whole-word match, so inflected forms such as "removed" or "added" do not count as verbs.
        /// </summary>
        private static readonly Regex TagManipulationVerbRegex = new Regex(
            @"\b(delete|remove|move|convert|expose|add)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Reads the OpenAI-style reply shape. A null body parses as an empty object and then fails
        /// the content check; a body that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        private static string ExtractAssistantContent(string responseBody)
        {
            JObject root = JObject.Parse(responseBody ?? "{}");
            string content = root["choices"]?[0]?["message"]?["content"]?.ToString();
            if (string.IsNullOrWhiteSpace(content))
            {
                throw new InvalidOperationException("LLM response did not contain choices[0].message.content.");
            }

            return content;
        }

        /// <summary>
        /// Code fences are stripped only when the content starts with one. The result is then cut
        /// from the first '{' to the last '}', so surrounding prose is dropped: "Here:
        /// {\"is_error\":false} done" gives {"is_error":false}.
        /// </summary>
        private static string ExtractJsonObject(string content)
        {
            string clean = (content ?? string.Empty).Trim();
            if (clean.StartsWith("```", StringComparison.Ordinal))
            {
                clean = clean.Replace("```json", string.Empty)
                    .Replace("```JSON", string.Empty)
                    .Replace("```", string.Empty)
                    .Trim();
            }

            int first = clean.IndexOf('{');
            int last = clean.LastIndexOf('}');
            if (first < 0 || last <= first)
            {
                throw new InvalidOperationException("LLM response did not contain a JSON object.");
            }

            return clean.Substring(first, last - first + 1);
        }

        /// <summary>
        /// Treats 408, 409, 425, 429 and every 5xx code as retryable.
        /// </summary>
        private static bool IsTransientStatusCode(HttpStatusCode statusCode)
        {
            int code = (int)statusCode;
            if (code == (int)HttpStatusCode.RequestTimeout ||
                code == 409 ||
                code == 425 ||
                code == 429)
            {
                return true;
            }

            return code >= 500;
        }

        /// <summary>
        /// Doubling delay with a fixed per-attempt offset, capped at 8 seconds. Attempt 1 waits
        /// 500+137=637 ms, attempt 2 1000+274=1274 ms, attempt 3 2000+111=2111 ms, attempt 4
        /// 4000+248=4248 ms, and attempt 5 would be 8085 ms, so it is capped at 8000.
        /// </summary>
        private static int ComputeBackoffMs(int attempt)
        {
            int safeAttempt = Math.Max(1, attempt);
            int baseBackoffMs = 500 * (int)Math.Pow(2, safeAttempt - 1);
            int jitterMs = (safeAttempt * 137) % 300;
            return Math.Min(8000, baseBackoffMs + jitterMs);
        }

        /// <summary>
        /// A missing key or JSON null gives the fallback. Non-string tokens are returned as their
        /// text, so the number 3 reads as "3".
        /// </summary>
        private static string ReadString(JObject payload, string key, string fallback)
        {
            JToken token = payload?[key];
            return token != null && token.Type != JTokenType.Null ? token.ToString() : (fallback ?? string.Empty);
        }

        /// <summary>
        /// Parses the token's text, so both 3 and "3" work. A value such as 2.5 or "high" gives the
        /// fallback.
        /// </summary>
        private static int ReadInt(JObject payload, string key, int fallback)
        {
            JToken token = payload?[key];
            int value;
            return token != null && int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// A JSON true prints as "True", which bool.TryParse accepts case-insensitively, as it does
        /// the string "true". A value such as 1 gives the fallback.
        /// </summary>
        private static bool ReadBool(JObject payload, string key, bool fallback)
        {
            JToken token = payload?[key];
            bool value;
            return token != null && bool.TryParse(token.ToString(), out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Cuts by UTF-16 length and adds no ellipsis, so a message may end mid-word.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            string safe = value ?? string.Empty;
            return safe.Length <= maxLength ? safe : safe.Substring(0, maxLength);
        }
    }
}
