/*
 * A settings page built on AbstractSettingsPage for batch AI processing in Trados Studio. It
 * declares WinForms controls grouped by concern: segment status filters, match thresholds,
 * prompts, cost control, API and licensing, source-text handling, and style guides. Style guide
 * and API profile selections are held in config objects and source strings rather than read from
 * controls. All visible text goes through UiLanguageService, so labels and default prompts follow
 * the current interface language. The quality assurance variant is chosen by overriding a virtual
 * flag.
 */
using Sdl.Core.Settings;
using Sdl.Terminology.TerminologyProvider.Core;
using Sdl.ProjectAutomation.Core;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.Desktop.IntegrationApi;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Trados Studio 批量 AI 设置界面。
    /// </summary>
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        // 状态处理区
        private CheckBox chkProcessLocked;
        private CheckBox chkProcessStatusUnspecified;
        private CheckBox chkProcessStatusDraft;
        private CheckBox chkProcessStatusTranslated;
        private CheckBox chkProcessStatusRejectedTranslation;
        private CheckBox chkProcessStatusApprovedTranslation;
        private CheckBox chkProcessStatusRejectedSignOff;
        private CheckBox chkProcessStatusApprovedSignOff;

        // 质量策略控件
        private CheckBox chkFilterHundredPercent;
        private CheckBox chkFilterContextMatch;
        private CheckBox chkKeepConfirmationLevel;
        private CheckBox chkUseDocStructure;
        private CheckBox chkUseTermbase;
        private CheckBox chkUseTranslationMemory;
        /// <summary>
        /// Lower fuzzy bound, kept separate from the optional custom range below, which has its own
        /// enable checkbox and min and max fields.
        /// </summary>
        private NumericUpDown numFuzzyLowerBound;
        private CheckBox chkEnableCustomFuzzyRange;
        private NumericUpDown numFuzzyRangeMin;
        private NumericUpDown numFuzzyRangeMax;

        // Prompt 配置区
        private TextBox txtPromptTier1;
        private TextBox txtPromptTier2;
        private TextBox txtPromptTier3;
        private TextBox txtPromptRoleTier3;
        private CheckBox chkUseContext;

        // 成本控制区
        private CheckBox chkEnableTokenTracking;
        private NumericUpDown numTokenBudgetLimit;
        private ComboBox cmbTokenBudgetStrategy;
        private NumericUpDown numInputTokenPrice;
        private NumericUpDown numOutputTokenPrice;
        private NumericUpDown numInputCacheHitTokenPrice;

        // 批量模式提示
        private Label lblDescription;
        private GroupBox grpStatusFilter;
        private GroupBox grpMatchThreshold;
        private GroupBox grpPromptContext;
        private GroupBox grpPrompts;
        private GroupBox grpCostControl;
        private GroupBox grpApiConfig;
        private RadioButton rbAuthByok;
        private RadioButton rbAuthLicense;
        private TextBox txtLicenseKey;
        private Button btnActivateLicense;
        private Button btnBuyLicense;
        private Label lblAuthModeHint;
        private Label lblLicenseStatus;
        private TextBox txtApiKey;
        private TextBox txtBaseUrl;
        private TextBox txtModelName;
        private NumericUpDown numRequestTimeout;
        private ComboBox cmbApiProfile;
        private Label lblApiProfileSource;
        private Label lblApiProfileContext;
        private Label lblApiProfileRule;
        private Button btnApiProfileManage;
        private Button btnApiProfileAuto;
        private ComboBox cmbUiLanguage;
        /// <summary>
        /// Root user control of the page, with the scroll panel below as the host for the grouped
        /// sections.
        /// </summary>
        private UserControl _control;
        private Panel _scrollHost; // 滚动容器，支持小窗口滚动

        // 原文控制区
        private GroupBox grpOriginControl;
        private CheckBox chkOverwriteOrigin;
        private TextBox txtCustomOriginName;
        private Label lblOriginHint;

        // 专业风格指南
        private GroupBox grpStyleGuide;
        private ComboBox cmbStyleGuideProfile;
        private Label lblStyleGuideSource;
        private Label lblStyleGuideContext;
        private Label lblStyleGuideRule;
        private Button btnStyleGuideManage;
        private Button btnStyleGuideAuto;
        private CheckBox chkPersistAfterImport;

        // 本地设置已读取标志，避免界面初始化阶段覆盖已保存的本地设置
        private bool _localConfigLoaded = false;
        /// <summary>
        /// Starts false; set while code changes the style guide selection itself, so a change made
        /// by the code can be told apart from one the user makes.
        /// </summary>
        private bool _isInternalStyleGuideSelectionChange = false;
        // 当前用户是否手动修改过 API 配置（仅控制 API Key / BaseUrl / Model / Timeout）
        private bool _apiProfileOverrideApiKey = false;
        /// <summary>
        /// These four flags and the key flag above all start false, meaning the API Key, BaseUrl,
        /// Model and Timeout fields still follow the selected profile.
        /// </summary>
        private bool _apiProfileOverrideBaseUrl = false;
        private bool _apiProfileOverrideModelName = false;
        private bool _apiProfileOverrideRequestTimeout = false;
        private bool _isInternalApiProfileSelectionChange = false;
        private bool _suppressUiLanguageSelectionChange = false;

        // 真正的选择状态由 StyleGuideConfig 承载，不依赖界面控件。
        private StyleGuideConfig _styleGuideConfig = StyleGuideConfig.CreateEmpty();
        private StyleGuideRuntimeContext _styleGuideRuntimeContext = StyleGuideRuntimeContext.Empty;
        /// <summary>
        /// Starts as "Auto", paired with the persisted client id and version, which start empty.
        /// </summary>
        private string _styleGuideSelectionSource = "Auto";
        private string _persistedStyleGuideClientId = "";
        private string _persistedStyleGuideVersion = "";
        private string _currentProjectName = "";
        /// <summary>
        /// Mirrors the style guide fields: an empty config, an empty runtime context, source "Auto"
        /// and no persisted profile id.
        /// </summary>
        private ApiProfileConfig _apiProfileConfig = ApiProfileConfig.CreateEmpty();
        private ApiProfileRuntimeContext _apiProfileRuntimeContext = ApiProfileRuntimeContext.Empty;
        private string _apiProfileSelectionSource = "Auto";
        private string _persistedApiProfileId = "";

        /// <summary>按当前界面语言返回英文或中文文本。</summary>
        private static string Localize(string english, string chinese)
        {
            // Both language variants are passed in together, and UiLanguageService.T returns the
            // one that matches its current language.
            return UiLanguageService.T(english, chinese);
        }
        /// <summary>界面按钮/标签转成当前界面语言（默认 English）。</summary>
        private static string Ui(string text)
        {
            // Only one string is passed here; the service maps it to the current interface
            // language.
            return UiLanguageService.Ui(text);
        }
        /// <summary>
        /// Re-evaluated on every read, so the text follows the interface language at the time of
        /// the call. Tier 1 edits least: acceptable text stays, and only hard errors are fixed.
        /// </summary>
        private static string SimplifiedTier1UserPrompt
        {
            get { return Localize("Conservative review. Leave acceptable target text unchanged; fix only clear, evidence-based issues in numbers, units, dates, negation, tags, proper names, drug names, key terminology, or critical meaning.", "保守审校。默认不改；仅修正数字、单位、日期、否定、标签、专名、药名、关键术语或关键信息的无歧义硬伤。"); }
        }
        /// <summary>
        /// Tier 2 locates source differences first and changes only the matching target fragments,
        /// with no whole-segment rewrite.
        /// </summary>
        private static string SimplifiedTier2UserPrompt
        {
            get { return Localize("Delta revision. First identify the source-text differences; edit only the corresponding target fragments and clear errors. Local smoothing is allowed, but do not rewrite the whole segment.", "差异修订。先定位源文差异，只改差异对应片段和明显错误；允许局部顺句，但不得整句重写。"); }
        }
        /// <summary>
        /// Tier 3 allows a full polish while keeping numbers, tags, proper names and terminology
        /// intact.
        /// </summary>
        private static string SimplifiedTier3UserPrompt
        {
            get { return Localize("Full polish. Produce a natural, professional target-language translation while staying faithful to the source and preserving numbers, tags, proper names, and terminology consistency.", "完整润色。在忠实原文、保留数字/标签/专名/术语一致性的前提下，输出自然专业译文。"); }
        }
        /// <summary>
        /// Default QA instruction; like the tier prompts, it asks for evidence-backed issues only.
        /// </summary>
        private static string DefaultAiQaCustomPrompt
        {
            get { return Localize("Focus on accuracy, terminology consistency, numbers/units, tags/placeholders, omissions/mistranslations, and target-language naturalness. Report only evidence-backed issues; do not force a rewrite when there is no problem.", "请重点检查准确性、术语一致性、数字/单位、标签/占位符、遗漏/误译和目标语自然度。只报告有证据的问题；没有问题不要强行改写。"); }
        }

        /// <summary>是否是质量检查Mode.</summary>
        protected virtual bool IsQualityAssuranceMode
        {
            // The batch page returns false. A subclass overrides this to switch the page into
            // quality assurance mode.
            get { return false; }
        }

        /// <summary>
        /// Field initialisers run before this empty body, so the state fields have their defaults
        /// here, while the control fields stay null.
        /// </summary>
        public AIBatchSettingsUI() { }
    }
}
