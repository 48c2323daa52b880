/*
 * Sends a system and user prompt to a configured chat-completion endpoint, and defines the
 * built-in QA project templates that preset a QA settings object. CallAPI resolves endpoint
 * settings, sends one request, and turns every failure into a string starting with "[API Error]: "
 * instead of throwing, so callers must test that prefix. The template manager rebuilds its
 * template list on each call. Find resolves an id against that list, and ApplyToSettings copies
 * the resolved template's prompt, thresholds and rule lists onto an LLMQASettings object.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class LLMService
    {
        /// <summary>
        /// Returns the model's text with markdown fences removed. A missing or incomplete config
        /// and a failed or null response are reported through the same "[API Error]: " prefix, so
        /// the result is never null unless the model content itself is null.
        /// </summary>
        public static async Task<string> CallAPI(string systemPrompt, string userPrompt)
        {
            LLMEndpointConfig config = CommercialAuthResolver.Resolve(SettingsManager.LoadConfig(), true, 120);
            if (config == null || !config.IsConfigured)
            {
                // The resolver's own error message takes precedence; the bilingual fallback is
                // used only when there is no config or it carries no message.
                return "[API Error]: " + (config?.ErrorMessage ?? UiLanguageService.T("Access or model API settings are incomplete. Press Alt+S to open settings.", "授权或模型 API 设置不完整。请按 Alt+S 打开设置面板。"));
            }
            LLMApiClient llmClient = new LLMApiClient(config.ApiKey, config.BaseUrl, config.ModelName, config.TimeoutSeconds);
            // Passes a default token, so the request can end only through the client's own
            // timeout.
            LLMResponse response = await llmClient.SendChatCompletionAsync(systemPrompt, userPrompt, default(CancellationToken));
            if (response == null || !response.IsSuccess)
            {
                return "[API Error]: " + (response?.ErrorMessage ?? "No response");
            }
            return StripMarkdownCodeBlock(response.Content);
        }

        /// <summary>
        /// Removes code fences anywhere in the text, not only at its ends. For example,
        /// "```json\n{\"a\":1}\n```" becomes "{\"a\":1}".
        /// </summary>
        private static string StripMarkdownCodeBlock(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            // The language-tagged fences are removed before the bare one; otherwise removing "```"
            // first would leave a stray "json" word in front of the payload.
            content = content.Replace("```json", "");
            content = content.Replace("```JSON", "");
            content = content.Replace("```", "");
            return content.Trim();
        }
    }
    public sealed class LLMQAProjectTemplate
    {
        public string Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string CustomPrompt
        {
            get;
            set;
        }

        /// <summary>
        /// Set to 85, 88 or 92 in the built-in templates.
        /// </summary>
        public int MinimumAutoApplyConfidence
        {
            get;
            set;
        }

        /// <summary>
        /// A comma-separated list of severity names, such as "Critical,Major".
        /// </summary>
        public string AutoApplySeverities
        {
            get;
            set;
        }

        public int MinLengthPercent
        {
            get;
            set;
        }

        public int MaxLengthPercent
        {
            get;
            set;
        }

        public bool EnableCasePatternChecks
        {
            get;
            set;
        }

        /// <summary>
        /// In the built-in templates, entries are newline-separated "source=&gt;target" lines.
        /// </summary>
        public string RequiredTerminologyPairs
        {
            get;
            set;
        }

        public string ForbiddenTerminologyPairs
        {
            get;
            set;
        }

        /// <summary>
        /// In the built-in templates, each entry has the form "pattern=&gt;pattern", with the
        /// source-side regex on the left.
        /// </summary>
        public string RegexChecklist
        {
            get;
            set;
        }
    }

    public static class LLMQAProjectTemplateManager
    {
        public const string General = "general";
        public const string Custom = "custom";

        /// <summary>
        /// Passes both strings to UiLanguageService.T, so template names and descriptions are
        /// resolved again on every GetTemplates call.
        /// </summary>
        private static string L(string english, string chinese)
        {
            return UiLanguageService.T(english, chinese);
        }

        /// <summary>
        /// Builds a new list on each call, so callers may modify the returned objects without
        /// affecting later calls. Custom must stay first, because Find falls back to index 0.
        /// </summary>
        public static List<LLMQAProjectTemplate> GetTemplates()
        {
            return new List<LLMQAProjectTemplate>
            {
                new LLMQAProjectTemplate { Id = Custom, Name = L("Custom", "自定义"), Description = L("Keep the current hand-entered prompts, thresholds, and terminology rules unchanged.", "保留当前手工填写的提示词、阈值和术语规则，不覆盖现有设置。"), CustomPrompt = string.Empty, MinimumAutoApplyConfidence = 88, AutoApplySeverities = "Critical,Major,Moderate", MinLengthPercent = 15, MaxLengthPercent = 400, EnableCasePatternChecks = false },
                new LLMQAProjectTemplate { Id = General, Name = L("General Delivery", "通用交付"), Description = L("Suitable for general documents. Balances quality, risk control, and delivery speed.", "适合常规文档，平衡质量、风险控制和交付效率。"), CustomPrompt = "Focus on clear meaning, terminology, numbers, omissions, additions, and delivery-blocking issues. Avoid subjective style-only rewrites.", MinimumAutoApplyConfidence = 88, AutoApplySeverities = "Critical,Major,Moderate", MinLengthPercent = 15, MaxLengthPercent = 400, EnableCasePatternChecks = false },
                new LLMQAProjectTemplate { Id = "medical", Name = L("Medical / Clinical", "医疗/临床"), Description = L("Focuses on dosage, units, negation, adverse events, patient safety, and regulatory wording.", "更关注剂量、单位、否定、药物不良事件、患者安全和法规措辞。"), CustomPrompt = "Medical/clinical QA mode. Treat dosage, units, contraindications, adverse events, negation, patient safety, and regulatory wording as high-risk. Do not over-polish acceptable clinical wording.", MinimumAutoApplyConfidence = 92, AutoApplySeverities = "Critical,Major", MinLengthPercent = 20, MaxLengthPercent = 450, EnableCasePatternChecks = true, RegexChecklist = "\\b(?:mg|g|kg|mL|ml|IU|ug|mcg|mmol|°C|℃)\\b=>\\b(?:mg|g|kg|mL|ml|IU|ug|mcg|mmol|°C|℃)\\b" },
                new LLMQAProjectTemplate { Id = "software-ui", Name = L("Software / UI", "软件/UI"), Description = L("Focuses on placeholders, variables, keyboard shortcuts, product names, UI consistency, and short button text.", "更关注占位符、变量、快捷键、产品名、界面一致性和短按钮文案。"), CustomPrompt = "Software UI QA mode. Prioritize placeholders, variables, keyboard shortcuts, product names, UI consistency, concise button labels, and non-breaking tags.", MinimumAutoApplyConfidence = 88, AutoApplySeverities = "Critical,Major,Moderate", MinLengthPercent = 10, MaxLengthPercent = 300, EnableCasePatternChecks = true, ForbiddenTerminologyPairs = "click=>单击/点击\nbutton=>按钮", RegexChecklist = "(\\{\\d+\\}|%\\d*\\$?[sdfox]|\\$\\{[^}]+\\})=>\\1" },
                new LLMQAProjectTemplate { Id = "marketing", Name = L("Marketing Copy", "营销文案"), Description = L("Allows more natural wording while preserving claims, numbers, brand voice, and legal qualifiers.", "允许更自然的表达，同时保留宣称、数字、品牌语气和法律限定语。"), CustomPrompt = "Marketing QA mode. Allow natural target-language copy while preserving claims, numbers, brand voice, product names, legal qualifiers, and calls to action.", MinimumAutoApplyConfidence = 85, AutoApplySeverities = "Critical,Major,Moderate", MinLengthPercent = 10, MaxLengthPercent = 550, EnableCasePatternChecks = false },
                new LLMQAProjectTemplate { Id = "legal", Name = L("Legal / Compliance", "法律/合规"), Description = L("Focuses on obligations, negation, conditions, liability, dates, and regulatory qualifiers.", "更关注义务、否定、条件、责任、日期和法规限定语。"), CustomPrompt = "Legal/compliance QA mode. Treat obligations, negation, conditions, liability, dates, defined terms, and regulatory qualifiers as high-risk. Avoid stylistic simplification that changes legal force.", MinimumAutoApplyConfidence = 92, AutoApplySeverities = "Critical,Major", MinLengthPercent = 20, MaxLengthPercent = 500, EnableCasePatternChecks = true }
            };
        }

        /// <summary>
        /// The id match is ordinal and case-sensitive, and a miss calls GetTemplates again. For
        /// example, "MEDICAL" or null does not match "medical" and yields the Custom template.
        /// </summary>
        public static LLMQAProjectTemplate Find(string id)
        {
            return GetTemplates().FirstOrDefault(template => template.Id == id) ?? GetTemplates()[0];
        }

        /// <summary>
        /// A null settings object is ignored. An unknown id resolves to Custom through Find, so it
        /// leaves every setting unchanged except SelectedProjectTemplate.
        /// </summary>
        public static void ApplyToSettings(LLMQASettings settings, string templateId)
        {
            if (settings == null)
            {
                return;
            }

            LLMQAProjectTemplate template = Find(templateId);
            // Custom only records the selection, so hand-entered prompts and rules survive.
            if (template != null && string.Equals(template.Id, Custom, StringComparison.OrdinalIgnoreCase))
            {
                settings.SelectedProjectTemplate = Custom;
                return;
            }

            // Every other template overwrites all listed fields, including ones it does not
            // define.
            settings.SelectedProjectTemplate = template.Id;
            settings.CustomPrompt = template.CustomPrompt;
            settings.MinimumAutoApplyConfidence = template.MinimumAutoApplyConfidence;
            settings.AutoApplySeverities = template.AutoApplySeverities;
            settings.MinLengthPercent = template.MinLengthPercent;
            settings.MaxLengthPercent = template.MaxLengthPercent;
            settings.EnableCasePatternChecks = template.EnableCasePatternChecks;
            // A null rule list in a template clears the existing setting to an empty string. For
            // example, applying "general" wipes any previous RegexChecklist.
            settings.RequiredTerminologyPairs = template.RequiredTerminologyPairs ?? string.Empty;
            settings.ForbiddenTerminologyPairs = template.ForbiddenTerminologyPairs ?? string.Empty;
            settings.RegexChecklist = template.RegexChecklist ?? string.Empty;
        }
    }

}
