namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// The editor configuration saved as config.json by SettingsManager. A new instance holds the
    /// factory defaults; SettingsManager compares ConfigVersion with a new instance to decide
    /// whether built-in prompts are upgraded.
    /// </summary>
    public class AppConfig
    {
        public string ConfigVersion { get; set; } = "1.0.0";

        /// <summary>
        /// "" (not chosen yet, the settings form asks on first open), Free, License or BYOK.
        /// </summary>
        public string AuthMode { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string Provider { get; set; } = "Custom";
        public string BaseUrl { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public int RequestTimeoutSeconds { get; set; } = CommercialAuthResolver.DefaultTimeoutSeconds;
        public string TokenBudgetStrategy { get; set; } = TokenBudgetStrategies.EstimateOnly;
        public string UiLanguage { get; set; } = UiLanguageCodes.System;

        public bool UseDocStructure { get; set; } = true;
        public bool UseContext { get; set; } = true;
        public bool UseTermbase { get; set; } = true;
        public bool UseTranslationMemory { get; set; } = true;

        /// <summary>
        /// Conservative, Standard or Enhanced.
        /// </summary>
        public string EditorPolishMode { get; set; } = "Standard";

        public string PolishPrompt { get; set; } =
            "You are a localization reviewer. Compare the source with the current translation and output the improved translation only. If the translation needs no change, output exactly: 未见错误";
        public string TranslatePrompt { get; set; } =
            "You are a localization translator. Translate the source into accurate, natural and fluent text in the target language, keeping terminology and numbers intact.";
        public string LQAPrompt { get; set; } =
            "You are an LQA reviewer. Correct grammar, spelling, terminology and meaning errors in the translation and output the corrected full translation only. If there is no error, output exactly: 未见错误";
        public string ExplainPrompt { get; set; } =
            "You are a source-text explainer. Explain in one short plain sentence what the source text means.";

        /// <summary>
        /// Author written on tracked changes; no form sets it, so the default is what users see.
        /// </summary>
        public string RevisionAuthor { get; set; } = ProductBranding.ProductShortName;
    }
}
