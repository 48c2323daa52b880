/*
 * A Windows Forms dialog for editing the AI QA settings: it loads the stored settings once, builds
 * every control from them, and on Save writes a new settings object back through the store.
 * BuildUi lays the controls out in a single top-down pass, tracking the vertical position with a
 * running y offset. Each control is kept in a field so that the save handler can read it back and
 * the Update…UiState helpers can enable or gray it. Change handlers on a few checkboxes and combo
 * boxes re-run those helpers, so dependent options follow their parent option. Three small combo
 * item classes keep a stored id apart from the localized display text, and the Select/Get helpers
 * convert between those ids and combo indexes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Modal-style settings window; nothing is persisted until the Save button runs BtnSave_Click,
    /// and Cancel or closing the window discards every edit.
    /// </summary>
    public class LLMQASettingsForm : Form
    {
        /// <summary>
        /// These fields stay null until BuildUi assigns them, in layout order. A change handler can
        /// fire while later controls are still null, which is why most state helpers null-check
        /// before touching a control.
        /// </summary>
        private ComboBox cmbWorkflowMode;
        private CheckBox chkRunRuleChecks;
        private CheckBox chkRunLlmChecks;
        private CheckBox chkPreferNativeVerification;
        private CheckBox chkAutoApply;
        private CheckBox chkIncludeTerminology;
        private CheckBox chkAiReviewRuleIssues;
        private CheckBox chkSaveReports;
        private CheckBox chkSaveHtmlReport;
        private CheckBox chkSaveCsvReport;
        private CheckBox chkSaveJsonReport;
        private CheckBox chkSaveXlsxReport;
        private CheckBox chkReportToTradosMessages;
        private CheckBox chkConsistency;
        private CheckBox chkPluralSingularConsistency;
        private CheckBox chkTag;
        private CheckBox chkPlaceholder;
        private CheckBox chkWhitespace;
        private CheckBox chkLength;
        private CheckBox chkPunctuation;
        private CheckBox chkDateTime;
        private CheckBox chkCasePattern;
        private CheckBox chkTerminologyPolicy;
        /// <summary>
        /// Each NumericUpDown gets its Minimum and Maximum in BuildUi; those bounds, not the stored
        /// settings, are what limit the values BtnSave_Click can write back.
        /// </summary>
        private NumericUpDown numBatchSize;
        private NumericUpDown numMaxParallelRequests;
        private NumericUpDown numAiReviewBatchSize;
        private NumericUpDown numConfidence;
        private NumericUpDown numMaxSegmentChars;
        private NumericUpDown numReportRetentionDays;
        private NumericUpDown numMaxReportFiles;
        private NumericUpDown numMinLengthPercent;
        private NumericUpDown numMaxLengthPercent;
        private NumericUpDown numIgnoreLengthBelow;
        private TextBox txtSeverities;
        private TextBox txtCustomPrompt;
        private ComboBox cmbAssessmentLanguage;
        private TextBox txtCustomAssessmentLanguage;
        private TextBox txtForbiddenCharacters;
        private TextBox txtForbiddenWords;
        private TextBox txtRequiredTerminologyPairs;
        private TextBox txtForbiddenTerminologyPairs;
        private TextBox txtRegexChecklist;
        private TextBox txtStringExclusions;
        private TextBox txtSuppressedIssueTypes;
        private TextBox txtSuppressedSegmentIds;
        private TextBox txtSuppressedIssuePatterns;
        /// <summary>
        /// Lists the templates from LLMQAProjectTemplateManager; picking an entry changes only the
        /// saved template id, and its values reach the other controls only through the Apply
        /// Template button.
        /// </summary>
        private ComboBox cmbProjectTemplate;

        /// <summary>
        /// Returns one of the two strings via UiLanguageService.T, which makes the language choice;
        /// every caption in the form goes through this helper.
        /// </summary>
        private static string L(string english, string chinese)
        {
            return UiLanguageService.T(english, chinese);
        }

        /// <summary>
        /// Loads first and builds second, so every control is created already holding its stored
        /// value.
        /// </summary>
        public LLMQASettingsForm()
        {
            this.Text = L("IxdeVel Copilot AI QA Settings", "IxdeVel Copilot AI QA 设置");
            // The fixed 620x720 size is far smaller than the laid-out content, whose Save/Cancel
            // row ends up near y=2153, so AutoScroll is what makes the lower sections reachable.
            this.Size = new Size(620, 720);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScroll = true;

            BuildUi(LLMQASettingsStore.Load());
            // Runs after BuildUi, so every control the form will ever hold already exists when the
            // language pass is applied.
            UiLanguageService.ApplyControlLanguage(this);
        }

        /// <summary>
        /// Builds all controls in one pass: y starts at 20 and grows by a fixed step after each
        /// row, for example +26 per rule checkbox and +60 per multiline box with its caption.
        /// Labels sit at y+3 or y+4 so that their text lines up with the input beside them.
        /// Inserting a row means adding its height to y, otherwise everything below it overlaps.
        /// </summary>
        private void BuildUi(LLMQASettings settings)
        {
            int y = 20;

            // Section headings reuse the form's font with bold style; the five numbered headings
            // split the page into check modes, false positives, batching, tracked changes and
            // prompt/report sections.
            Controls.Add(new Label { Text = L("1) Check Modes", "一、检查模式"), Location = new Point(20, y), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
            y += 30;

            Controls.Add(new Label
            {
                Text = L("QA workflow:", "QA 工作流："),
                Location = new Point(20, y + 4),
                AutoSize = true
            });
            // DropDownList lets the user pick only one of the three items, so the saved value is
            // always one of their Ids rather than typed text.
            this.cmbWorkflowMode = new ComboBox
            {
                Location = new Point(105, y),
                Width = 420,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The Id strings are what gets persisted and compared; the second argument is display
            // text only and may change with the UI language without affecting stored settings.
            this.cmbWorkflowMode.Items.Add(new WorkflowModeComboItem("PureAI", L("Pure IxdeVel Copilot AI QA: AI evaluates quality directly; Critical findings can write tracked changes.", "纯 IxdeVel Copilot AI QA：AI 自主判断语言质量，Critical 可写修订")));
            this.cmbWorkflowMode.Items.Add(new WorkflowModeComboItem("F8RuleQA", L("F8 Rule QA: rules/spelling/Trados/Xbench-style issues + AI review.", "F8 规则 QA：规则/拼写/Trados/Xbench 风格问题 + AI 复核")));
            this.cmbWorkflowMode.Items.Add(new WorkflowModeComboItem("AllInOne", L("All in One: keep rule findings and add AI review + semantic QA.", "All in One：规则问题保留，再叠加 AI 复核和语义 QA")));
            // The saved mode is selected before the SelectedIndexChanged handler is attached, so
            // loading does not trigger ApplyWorkflowModeDefaults and overwrite the loaded checkbox
            // values.
            SelectWorkflowMode(settings.WorkflowMode);
            // A mode change done by the user resets the rule, AI and AI-review checkboxes to that
            // mode's defaults.
            this.cmbWorkflowMode.SelectedIndexChanged += delegate
            {
                ApplyWorkflowModeDefaults();
            };
            Controls.Add(this.cmbWorkflowMode);
            y += 30;

            Controls.Add(new Label
            {
                Text = L("Principle: AI only adds severity/explanations/suggestions. Rule/F8 findings are never deleted by AI false-positive judgement.", "原则：AI 只能补充分级、解释和建议；规则/F8 报错不会因为 AI 判断为误报而被删除。"),
                Location = new Point(38, y),
                Width = 540,
                Height = 36,
                ForeColor = Color.DimGray
            });
            y += 42;

            // Checked is set inside the initializer, before any handler exists, so building the
            // form never fires a change event for the loaded value.
            chkRunRuleChecks = new CheckBox { Text = L("Enable local rule QA (offline hard-risk screening: empty/same-as-source, numbers, tags, URLs/emails/paths, currency, operators, terminology).", "启用本地规则 QA（离线硬伤筛查：空译、源译相同、数字、标签、链接/邮箱/路径、金额、比较符、术语）"), Location = new Point(20, y), Width = 560, Checked = settings.RunRuleChecks };
            Controls.Add(chkRunRuleChecks);
            y += 24;
            Controls.Add(new Label
            {
                Text = L("Use it as the pre-delivery safety net before spending AI tokens; it can run independently even when AI semantic QA is disabled.", "建议作为交付前第一道安全网，先筛硬伤再花 AI token；即使关闭 AI 语义 QA，这一项也可独立运行。"),
                Location = new Point(38, y),
                Width = 540,
                Height = 22,
                ForeColor = Color.DimGray
            });
            y += 28;

            chkRunLlmChecks = new CheckBox { Text = L("Enable AI semantic QA (calls model in batches and returns structured findings).", "启用 AI 语义 QA（调用模型，按批发送句段并返回结构化问题）"), Location = new Point(20, y), Width = 560, Checked = settings.RunLlmChecks };
            // Turning AI checks off grays the AI-review checkbox and its batch-size box. The
            // handler checks for null because chkAiReviewRuleIssues is created only after this
            // line.
            this.chkRunLlmChecks.CheckedChanged += delegate
            {
                UpdateAiReviewUiState();
            };
            Controls.Add(chkRunLlmChecks);
            y += 24;
            Controls.Add(new Label
            {
                Text = L("Used to find semantic mistranslations, omissions, terminology issues, and naturalness issues beyond pure rules.", "用于发现语义误译、遗漏、术语不当、自然度问题等纯规则难以覆盖的问题。"),
                Location = new Point(38, y),
                Width = 540,
                Height = 22,
                ForeColor = Color.DimGray
            });
            y += 28;
            // Saved as EnableAiReviewOfRuleIssues even when grayed out; a disabled control keeps
            // its Checked value and BtnSave_Click still reads it.
            chkAiReviewRuleIssues = new CheckBox { Text = L("AI review for rule findings (only append valid / needsHumanReview / likelyFalsePositive; never delete rule findings).", "AI 复核规则问题（只追加 valid / needsHumanReview / likelyFalsePositive，不删除规则报错）"), Location = new Point(20, y), Width = 560, Checked = settings.EnableAiReviewOfRuleIssues };
            Controls.Add(chkAiReviewRuleIssues);
            y += 30;
            // When this is checked, the seven overlapping rule checkboxes and the three length
            // numerics below are grayed through UpdateNativeOverlapUiState.
            chkPreferNativeVerification = new CheckBox { Text = L("Prefer Trados native verification for overlapping checks (if disabled, gray items below are rechecked by plugin local rules).", "优先使用 Trados 原生验证处理重叠项（关闭后，下面这些灰色项目会改由插件本地规则 QA 再查一遍）"), Location = new Point(20, y), Width = 560, Checked = settings.PreferNativeVerificationForOverlappingChecks };
            this.chkPreferNativeVerification.CheckedChanged += delegate
            {
                UpdateNativeOverlapUiState();
            };
            Controls.Add(chkPreferNativeVerification);
            y += 24;
            Controls.Add(new Label
            {
                Text = L("When enabled, duplicate-prone checks defer to Trados QA Checker / Tag Verifier / Term Verifier. Plugin still checks empty/same-as-source, URLs/emails/paths, currency, operators, forbidden words, and project terminology policy.", "勾选后，易重复的检查交给 Trados QA Checker / Tag Verifier / Term Verifier；插件仍检查空译、源译相同、链接/邮箱/路径、金额、比较符、禁用词和项目术语策略。"),
                Location = new Point(38, y),
                Width = 540,
                Height = 42,
                ForeColor = Color.DimGray
            });
            y += 48;

            // Stored as IncludeTerminologyInPrompt; the form does not gray it when AI checks are
            // off.
            chkIncludeTerminology = new CheckBox { Text = L("Append current segment term hits in LLM prompt", "LLM Prompt 中附加当前句段术语命中"), Location = new Point(20, y), Width = 500, Checked = settings.IncludeTerminologyInPrompt };
            Controls.Add(chkIncludeTerminology);
            y += 42;

            Controls.Add(new Label { Text = L("Project template:", "项目模板："), Location = new Point(20, y + 3), AutoSize = true });
            this.cmbProjectTemplate = new ComboBox { Location = new Point(100, y), Width = 255, DropDownStyle = ComboBoxStyle.DropDownList };
            // One combo item per template, in the order the manager returns them; SelectTemplate
            // then picks the stored id or falls back to the first entry.
            foreach (LLMQAProjectTemplate template in LLMQAProjectTemplateManager.GetTemplates())
            {
                this.cmbProjectTemplate.Items.Add(new TemplateComboItem(template));
            }
            SelectTemplate(settings.SelectedProjectTemplate);
            Controls.Add(this.cmbProjectTemplate);
            // Template values reach the controls only on this click; changing the combo selection
            // alone does not touch any field.
            Button btnApplyTemplate = new Button { Text = L("Apply Template", "应用模板"), Location = new Point(370, y - 1), Width = 90, Height = 24 };
            btnApplyTemplate.Click += delegate { ApplySelectedTemplateToUi(); };
            Controls.Add(btnApplyTemplate);
            y += 40;

            Controls.Add(new Label { Text = L("Plugin Rule QA Items (gray means currently handled by Trados native verification)", "插件规则 QA 细项（灰色表示当前交给 Trados 原生验证）"), Location = new Point(20, y), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
            // Opens a read-only, copyable text window with sample entries for the term, regex and
            // exclusion boxes below.
            Button btnRuleExamples = new Button { Text = L("View Examples", "查看示例/说明"), Location = new Point(400, y - 4), Width = 120, Height = 24 };
            btnRuleExamples.Click += delegate { ShowRuleExamples(); };
            Controls.Add(btnRuleExamples);
            y += 28;

            // The rule checkboxes from here down to chkCasePattern are the items
            // UpdateNativeOverlapUiState grays while native verification is preferred;
            // chkConsistency and chkTerminologyPolicy are not among them.
            chkTag = new CheckBox { Text = L("Tag marker sequence checks", "标签标记顺序一致性检查"), Location = new Point(20, y), Width = 500, Checked = settings.EnableTagChecks };
            Controls.Add(chkTag);
            y += 26;

            chkPlaceholder = new CheckBox { Text = L("Placeholder / URL / email / path / operator / currency consistency", "占位符 / URL / 邮箱 / 路径 / 比较符 / 金额一致性"), Location = new Point(20, y), Width = 500, Checked = settings.EnablePlaceholderChecks };
            Controls.Add(chkPlaceholder);
            y += 26;

            chkWhitespace = new CheckBox { Text = L("Whitespace / repeated spaces / repeated words", "空白、连续空格、重复词检查"), Location = new Point(20, y), Width = 500, Checked = settings.EnableWhitespaceChecks };
            Controls.Add(chkWhitespace);
            y += 26;

            chkLength = new CheckBox { Text = L("Target length anomaly check", "译文长度异常检查"), Location = new Point(20, y), Width = 500, Checked = settings.EnableLengthChecks };
            Controls.Add(chkLength);
            y += 26;

            chkConsistency = new CheckBox { Text = L("In-file consistency checks (same source/different target, same target/different source)", "文件内同源异译 / 同译异源一致性检查"), Location = new Point(20, y), Width = 500, Checked = settings.EnableConsistencyChecks };
            // Only the plural/singular sub-check depends on this box, through
            // UpdateConsistencyUiState.
            this.chkConsistency.CheckedChanged += delegate
            {
                UpdateConsistencyUiState();
            };
            Controls.Add(chkConsistency);
            y += 24;
            // Indented to x=38 to show that it is a sub-option of the consistency check; it is
            // grayed whenever that parent is unchecked.
            chkPluralSingularConsistency = new CheckBox { Text = L("Plural/singular variance check in same-target/different-source groups", "同译异源中的单复数语义差异检查"), Location = new Point(38, y), Width = 520, Checked = settings.EnablePluralSingularConsistencyChecks };
            Controls.Add(chkPluralSingularConsistency);
            y += 30;

            chkPunctuation = new CheckBox { Text = L("Punctuation pairing and sentence-end punctuation checks", "标点配对和句末标点检查"), Location = new Point(20, y), Width = 500, Checked = settings.EnablePunctuationChecks };
            Controls.Add(chkPunctuation);
            y += 26;

            chkDateTime = new CheckBox { Text = L("Date/time consistency checks", "日期 / 时间一致性检查"), Location = new Point(20, y), Width = 500, Checked = settings.EnableDateTimeChecks };
            Controls.Add(chkDateTime);
            y += 26;

            // The larger step of 42 leaves extra space before the terminology policy checkbox.
            chkCasePattern = new CheckBox { Text = L("CamelCase / ALLUPPERCASE consistency checks (may false-positive; off by default)", "CamelCase / ALLUPPERCASE 一致性检查（可能误报，默认关闭）"), Location = new Point(20, y), Width = 500, Checked = settings.EnableCasePatternChecks };
            Controls.Add(chkCasePattern);
            y += 42;

            chkTerminologyPolicy = new CheckBox { Text = L("Project terminology policy checks (required/forbidden/allowed variants)", "项目术语策略检查（必用/禁用/允许变体）"), Location = new Point(20, y), Width = 500, Checked = settings.EnableTerminologyPolicyChecks };
            Controls.Add(chkTerminologyPolicy);
            y += 34;

            Controls.Add(new Label { Text = L("Min length %:", "长度下限%："), Location = new Point(20, y + 3), AutoSize = true });
            // Minimum and Maximum come before Value in the initializer so that the range exists
            // when Value is assigned; a stored value outside 1..100 makes that assignment throw.
            numMinLengthPercent = new NumericUpDown { Location = new Point(105, y), Width = 60, Minimum = 1, Maximum = 100, Value = (decimal)settings.MinLengthPercent };
            Controls.Add(numMinLengthPercent);
            Controls.Add(new Label { Text = L("Max length %:", "长度上限%："), Location = new Point(175, y + 3), AutoSize = true });
            // The two ranges meet at 100 (minimum 1..100, maximum 100..1000), so the saved minimum
            // percent can never exceed the saved maximum.
            numMaxLengthPercent = new NumericUpDown { Location = new Point(260, y), Width = 70, Minimum = 100, Maximum = 1000, Value = (decimal)settings.MaxLengthPercent };
            Controls.Add(numMaxLengthPercent);
            Controls.Add(new Label { Text = L("Ignore when source chars < :", "忽略源文少于字符："), Location = new Point(340, y + 3), AutoSize = true });
            // Allows 0..1000 source characters; like the two percent boxes, it is grayed while
            // native verification handles overlapping checks.
            numIgnoreLengthBelow = new NumericUpDown { Location = new Point(465, y), Width = 60, Minimum = 0, Maximum = 1000, Value = (decimal)settings.IgnoreLengthIfSourceBelow };
            Controls.Add(numIgnoreLengthBelow);
            y += 38;

            Controls.Add(new Label { Text = L("Forbidden characters (no separator):", "禁用字符（无需分隔）："), Location = new Point(20, y + 3), AutoSize = true });
            // Single-line box whose text is saved untrimmed, so leading or trailing spaces become
            // part of the stored character set.
            txtForbiddenCharacters = new TextBox { Location = new Point(170, y), Width = 355, Text = settings.ForbiddenCharacters };
            Controls.Add(txtForbiddenCharacters);
            y += 30;

            Controls.Add(new Label { Text = L("Forbidden words/formats (one per line):", "禁用词/格式（每行一个）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            // The multiline rule boxes from here on are saved exactly as typed, untrimmed;
            // splitting them into lines and entries happens wherever the settings are read.
            txtForbiddenWords = new TextBox { Location = new Point(20, y), Width = 505, Height = 50, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.ForbiddenWords };
            Controls.Add(txtForbiddenWords);
            y += 60;

            // The caption gives the expected line format, source=>target1/target2; the form itself
            // does not validate it.
            Controls.Add(new Label { Text = L("Required terms (one per line source=>target1/target2):", "必用术语（每行 source=>target1/target2）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtRequiredTerminologyPairs = new TextBox { Location = new Point(20, y), Width = 505, Height = 50, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.RequiredTerminologyPairs };
            Controls.Add(txtRequiredTerminologyPairs);
            y += 60;

            Controls.Add(new Label { Text = L("Forbidden terms (one per line source=>bad1/bad2, or direct forbidden target term):", "禁用术语（每行 source=>bad1/bad2，或直接写禁用目标词）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtForbiddenTerminologyPairs = new TextBox { Location = new Point(20, y), Width = 505, Height = 50, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.ForbiddenTerminologyPairs };
            Controls.Add(txtForbiddenTerminologyPairs);
            y += 60;

            Controls.Add(new Label { Text = L("String exclusions (one per line; for empty/same-as-source cases):", "字符串排除（每行一个，用于空译/源译相同）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtStringExclusions = new TextBox { Location = new Point(20, y), Width = 505, Height = 45, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.StringExclusions };
            Controls.Add(txtStringExclusions);
            y += 55;

            // Regex lines are stored as text; nothing here compiles them, so an invalid pattern is
            // saved without warning.
            Controls.Add(new Label { Text = L("Regex checklist: sourceRegex or sourceRegex=>targetRegex (one per line)", "Regex Checklist：sourceRegex 或 sourceRegex=>targetRegex（每行一个）"), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtRegexChecklist = new TextBox { Location = new Point(20, y), Width = 505, Height = 55, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.RegexChecklist };
            Controls.Add(txtRegexChecklist);
            y += 70;

            Controls.Add(new Label { Text = L("2) False-Positive Management", "二、误报管理"), Location = new Point(20, y), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
            // Opens the suppression samples in the same copyable reference window as the rule
            // examples.
            Button btnSuppressionExamples = new Button { Text = L("View Examples", "查看示例/说明"), Location = new Point(400, y - 4), Width = 120, Height = 24 };
            btnSuppressionExamples.Click += delegate { ShowSuppressionExamples(); };
            Controls.Add(btnSuppressionExamples);
            y += 28;

            // Suppression lists: issue types, segment ids (optionally FileName:SegmentId) and
            // regexes, all stored as raw multiline text.
            Controls.Add(new Label { Text = L("Ignored issue types (one per line, e.g. Punctuation, Minor:Style, Rule:Terminology):", "忽略问题类型（每行一个，如 Punctuation、Minor:Style、Rule:Terminology）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtSuppressedIssueTypes = new TextBox { Location = new Point(20, y), Width = 505, Height = 45, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.SuppressedIssueTypes };
            Controls.Add(txtSuppressedIssueTypes);
            y += 55;

            Controls.Add(new Label { Text = L("Ignored segment IDs (one per line, or FileName:SegmentId):", "忽略句段 ID（每行一个，或 FileName:SegmentId）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtSuppressedSegmentIds = new TextBox { Location = new Point(20, y), Width = 505, Height = 45, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.SuppressedSegmentIds };
            Controls.Add(txtSuppressedSegmentIds);
            y += 55;

            Controls.Add(new Label { Text = L("False-positive regex (one per line; matches issue type/source/target/evidence/details):", "误报正则（每行一个，匹配问题类型/源文/译文/证据/说明）："), Location = new Point(20, y), AutoSize = true });
            y += 20;
            txtSuppressedIssuePatterns = new TextBox { Location = new Point(20, y), Width = 505, Height = 55, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.SuppressedIssuePatterns };
            Controls.Add(txtSuppressedIssuePatterns);
            y += 70;

            Controls.Add(new Label { Text = L("3) Tokens and Batching", "三、Token 与批量"), Location = new Point(20, y), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
            y += 30;

            Controls.Add(new Label { Text = L("Segments per batch:", "每批句段数："), Location = new Point(20, y + 3), AutoSize = true });
            // Value takes settings.BatchSize without a cast because int widens to decimal
            // implicitly; a stored batch size outside 1..30 throws here.
            numBatchSize = new NumericUpDown { Location = new Point(150, y), Width = 80, Minimum = 1, Maximum = 30, Value = settings.BatchSize };
            Controls.Add(numBatchSize);

            Controls.Add(new Label { Text = L("Parallel requests:", "并发请求："), Location = new Point(250, y + 3), AutoSize = true });
            // Limits concurrent model requests to between 1 and 8.
            numMaxParallelRequests = new NumericUpDown { Location = new Point(330, y), Width = 60, Minimum = 1, Maximum = 8, Value = settings.MaxParallelLlmRequests };
            Controls.Add(numMaxParallelRequests);

            Controls.Add(new Label { Text = L("Max chars per segment:", "单句最大字符："), Location = new Point(405, y + 3), AutoSize = true });
            // Increment 100 affects only the arrow steps; a typed value such as 250 still lies
            // within 200..4000 and is accepted.
            numMaxSegmentChars = new NumericUpDown { Location = new Point(505, y), Width = 70, Minimum = 200, Maximum = 4000, Increment = 100, Value = settings.MaxSegmentChars };
            Controls.Add(numMaxSegmentChars);
            y += 28;
            Controls.Add(new Label
            {
                Text = L("Tip: for typical files, use 6-10 segments/batch and parallel 2-4. Parallelism applies to API text requests only, not Trados file writes.", "提示：常规文档建议每批 6-10 句、并发 2-4；并发只用于 API 文本请求，不并发写 Trados 文件。"),
                Location = new Point(20, y),
                Width = 540,
                Height = 22,
                ForeColor = Color.DimGray
            });
            y += 28;
            Controls.Add(new Label { Text = L("Rule-review issues per batch:", "规则复核每批问题数："), Location = new Point(20, y + 3), AutoSize = true });
            // Number of rule findings sent per AI review request, 3..10; enabled together with
            // chkAiReviewRuleIssues.
            numAiReviewBatchSize = new NumericUpDown { Location = new Point(150, y), Width = 80, Minimum = 3, Maximum = 10, Value = settings.AiReviewIssueBatchSize };
            Controls.Add(numAiReviewBatchSize);
            y += 32;

            Controls.Add(new Label { Text = L("4) Auto Tracked Changes", "四、自动修订痕迹"), Location = new Point(20, y), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
            y += 30;

            // Stored as AutoApplyTrackedChanges; the confidence and severity inputs below stay
            // editable whether it is checked or not.
            chkAutoApply = new CheckBox { Text = L("Enable safe auto tracked changes (only applies when model marks canAutoApply and threshold passes).", "启用安全自动修订（只对模型标记 canAutoApply 且通过阈值的问题生效）"), Location = new Point(20, y), Width = 510, Checked = settings.AutoApplyTrackedChanges };
            Controls.Add(chkAutoApply);
            y += 28;

            Controls.Add(new Label { Text = L("Minimum confidence:", "最低置信度："), Location = new Point(20, y + 3), AutoSize = true });
            // Confidence threshold in percent, 50..100; ApplySelectedTemplateToUi clamps template
            // values into the same range.
            numConfidence = new NumericUpDown { Location = new Point(150, y), Width = 80, Minimum = 50, Maximum = 100, Value = settings.MinimumAutoApplyConfidence };
            Controls.Add(numConfidence);
            Controls.Add(new Label { Text = "%", Location = new Point(235, y + 3), AutoSize = true });
            y += 32;

            Controls.Add(new Label { Text = L("Allowed severities:", "允许等级："), Location = new Point(20, y + 3), AutoSize = true });
            // Free text, trimmed on save; the template fallback is "Critical,Major,Moderate", and
            // the form does not check the spelling of the severity names.
            txtSeverities = new TextBox { Location = new Point(150, y), Width = 310, Text = settings.AutoApplySeverities };
            Controls.Add(txtSeverities);
            y += 32;

            // Without AutoSize or Height this label keeps its default height, and the y step of 45
            // leaves room below it.
            Label lblSafetyTip = new Label
            {
                Text = L("Policy: writes tracked suggestions only; still requires human accept/reject. Before delivery, prioritize Critical/Major.", "策略：写入的是修订建议，仍需人工接受/拒绝；交付前建议优先 Critical/Major。"),
                Location = new Point(20, y),
                Width = 500,
                ForeColor = Color.DarkRed
            };
            Controls.Add(lblSafetyTip);
            y += 45;

            Controls.Add(new Label { Text = L("5) QA Custom Prompt", "五、QA 自定义提示词"), Location = new Point(20, y), Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
            y += 28;
            Controls.Add(new Label { Text = L("LLM assessment language:", "LLM评估表述语言："), Location = new Point(20, y + 4), AutoSize = true });
            // Three fixed ids: Chinese, English and Custom; only Custom enables the instruction
            // box beside the combo.
            this.cmbAssessmentLanguage = new ComboBox { Location = new Point(150, y), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            this.cmbAssessmentLanguage.Items.Add(new AssessmentLanguageComboItem("Chinese", L("Chinese", "中文")));
            this.cmbAssessmentLanguage.Items.Add(new AssessmentLanguageComboItem("English", L("English", "英文")));
            this.cmbAssessmentLanguage.Items.Add(new AssessmentLanguageComboItem("Custom", L("Custom", "自定义")));
            // Like the workflow combo, the stored choice is selected before the handler is
            // attached, so loading fires no state update.
            SelectAssessmentLanguage(settings.AssessmentLanguageMode);
            this.cmbAssessmentLanguage.SelectedIndexChanged += delegate
            {
                UpdateAssessmentLanguageUiState();
            };
            Controls.Add(this.cmbAssessmentLanguage);
            // Keeps and saves its text even when grayed, so a custom instruction survives
            // switching to Chinese or English and back.
            this.txtCustomAssessmentLanguage = new TextBox { Location = new Point(280, y), Width = 245, Height = 24, Multiline = false, Text = settings.CustomAssessmentLanguageInstruction };
            Controls.Add(this.txtCustomAssessmentLanguage);
            y += 30;
            Controls.Add(new Label
            {
                Text = L("Custom example: Simplified Chinese, medical review tone, conclusion first.", "自定义示例：简体中文，医学审校口吻，结论先行。"),
                Location = new Point(150, y),
                Width = 540,
                Height = 22,
                ForeColor = Color.DimGray
            });
            y += 28;

            // The same prompt box is overwritten by ApplySelectedTemplateToUi for every template
            // except custom.
            txtCustomPrompt = new TextBox { Location = new Point(20, y), Width = 500, Height = 95, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = settings.CustomPrompt };
            Controls.Add(txtCustomPrompt);
            y += 110;

            // Toggling this box re-runs UpdateReportFormatUiState, which grays the four format
            // boxes or enables them again.
            chkSaveReports = new CheckBox { Text = L("Save QA reports", "保存 QA 报告"), Location = new Point(20, y), Width = 560, Checked = settings.SaveFullReports };
            this.chkSaveReports.CheckedChanged += delegate
            {
                UpdateReportFormatUiState();
            };
            Controls.Add(chkSaveReports);
            y += 26;
            chkSaveHtmlReport = new CheckBox { Text = L("HTML interactive report (recommended; includes filtering/search/review checkboxes, saved locally)", "HTML 交互报告（推荐，含筛选、搜索、复核勾选本机保存）"), Location = new Point(38, y), Width = 520, Checked = settings.SaveHtmlReport };
            Controls.Add(chkSaveHtmlReport);
            y += 24;
            chkSaveCsvReport = new CheckBox { Text = L("CSV data table (for Excel/external scripts; not ideal for manual reading)", "CSV 数据表（给 Excel / 外部脚本；不适合人工阅读）"), Location = new Point(38, y), Width = 520, Checked = settings.SaveCsvReport };
            Controls.Add(chkSaveCsvReport);
            y += 24;
            chkSaveJsonReport = new CheckBox { Text = L("JSON machine-readable report (debug/automation/future feedback learning)", "JSON 机器可读报告（调试、自动化、以后做反馈学习用）"), Location = new Point(38, y), Width = 520, Checked = settings.SaveJsonReport };
            Controls.Add(chkSaveJsonReport);
            y += 24;
            chkSaveXlsxReport = new CheckBox { Text = L("XLSX report (optional; red-highlight positioning, but less readable than HTML)", "XLSX Excel 报告（可选，含红字定位，但版式不如 HTML）"), Location = new Point(38, y), Width = 520, Checked = settings.SaveXlsxReport };
            Controls.Add(chkSaveXlsxReport);
            y += 34;

            Controls.Add(new Label { Text = L("Report retention days:", "报告保留天数："), Location = new Point(20, y + 3), AutoSize = true });
            numReportRetentionDays = new NumericUpDown { Location = new Point(130, y), Width = 70, Minimum = 1, Maximum = 365, Value = settings.ReportRetentionDays };
            Controls.Add(numReportRetentionDays);
            Controls.Add(new Label { Text = L("Max report files:", "报告文件上限："), Location = new Point(225, y + 3), AutoSize = true });
            // Minimum 30 and Increment 30 make the arrows step 30, 60, 90…; a stored value that is
            // not a multiple of 30 is still shown as is.
            numMaxReportFiles = new NumericUpDown { Location = new Point(325, y), Width = 80, Minimum = 30, Maximum = 5000, Increment = 30, Value = settings.MaxReportFiles };
            Controls.Add(numMaxReportFiles);
            Controls.Add(new Label { Text = L("Auto-delete old reports when exceeded", "超出自动删除旧报告"), Location = new Point(415, y + 3), AutoSize = true, ForeColor = Color.Gray });
            y += 40;

            chkReportToTradosMessages = new CheckBox { Text = L("Sync findings to Trados native message window (Verify/Messages)", "同步问题到 Trados 原生消息窗口（Verify/Messages）"), Location = new Point(20, y), Width = 500, Checked = settings.ReportToTradosMessages };
            Controls.Add(chkReportToTradosMessages);
            y += 35;

            // BtnSave_Click both persists the settings and closes the form.
            Button btnSave = new Button { Text = L("Save", "保存"), Location = new Point(170, y), Width = 90, Height = 32, BackColor = Color.LightGreen };
            btnSave.Click += BtnSave_Click;
            Controls.Add(btnSave);

            Button btnCancel = new Button { Text = L("Cancel", "取消"), Location = new Point(280, y), Width = 90, Height = 32 };
            // Closes without saving; every edit made in the form is lost.
            btnCancel.Click += delegate { this.Close(); };
            Controls.Add(btnCancel);

            // Runs once after every control exists, so the initial gray/enabled state matches the
            // loaded values; the handlers did not fire while the values were set in the
            // initializers.
            UpdateNativeOverlapUiState();
            UpdateConsistencyUiState();
            UpdateAiReviewUiState();
            UpdateAssessmentLanguageUiState();
            // Can change a loaded value: if reports are on but all four formats are off, HTML gets
            // checked here before the user sees the form.
            UpdateReportFormatUiState();
        }

        /// <summary>
        /// Builds a new LLMQASettings entirely from the current control values, saves it, confirms,
        /// and closes. Any settings property not assigned here keeps whatever LLMQASettings
        /// initializes it to, not the loaded value.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Numeric values are cast from decimal to int; the boxes keep the default of zero
            // decimal places and whole-number increments, so no fraction is lost. Only
            // AutoApplySeverities, CustomPrompt and CustomAssessmentLanguageInstruction are
            // trimmed.
            LLMQASettings settings = new LLMQASettings
            {
                RunRuleChecks = chkRunRuleChecks.Checked,
                RunLlmChecks = chkRunLlmChecks.Checked,
                PreferNativeVerificationForOverlappingChecks = chkPreferNativeVerification.Checked,
                AutoApplyTrackedChanges = chkAutoApply.Checked,
                WorkflowMode = GetSelectedWorkflowMode(),
                SelectedProjectTemplate = GetSelectedTemplateId(),
                BatchSize = (int)numBatchSize.Value,
                MaxParallelLlmRequests = (int)numMaxParallelRequests.Value,
                EnableAiReviewOfRuleIssues = chkAiReviewRuleIssues.Checked,
                AiReviewIssueBatchSize = (int)numAiReviewBatchSize.Value,
                MinimumAutoApplyConfidence = (int)numConfidence.Value,
                AutoApplySeverities = txtSeverities.Text.Trim(),
                CustomPrompt = txtCustomPrompt.Text.Trim(),
                AssessmentLanguageMode = GetSelectedAssessmentLanguage(),
                CustomAssessmentLanguageInstruction = txtCustomAssessmentLanguage.Text.Trim(),
                IncludeTerminologyInPrompt = chkIncludeTerminology.Checked,
                SaveFullReports = chkSaveReports.Checked,
                SaveHtmlReport = chkSaveHtmlReport.Checked,
                SaveCsvReport = chkSaveCsvReport.Checked,
                SaveJsonReport = chkSaveJsonReport.Checked,
                SaveXlsxReport = chkSaveXlsxReport.Checked,
                ReportRetentionDays = (int)numReportRetentionDays.Value,
                MaxReportFiles = (int)numMaxReportFiles.Value,
                ReportToTradosMessages = chkReportToTradosMessages.Checked,
                EnableConsistencyChecks = chkConsistency.Checked,
                EnablePluralSingularConsistencyChecks = chkPluralSingularConsistency != null && chkPluralSingularConsistency.Checked,
                EnableTagChecks = chkTag.Checked,
                EnablePlaceholderChecks = chkPlaceholder.Checked,
                EnableWhitespaceChecks = chkWhitespace.Checked,
                EnableLengthChecks = chkLength.Checked,
                EnablePunctuationChecks = chkPunctuation.Checked,
                EnableDateTimeChecks = chkDateTime.Checked,
                EnableCasePatternChecks = chkCasePattern.Checked,
                EnableTerminologyPolicyChecks = chkTerminologyPolicy.Checked,
                MinLengthPercent = (int)numMinLengthPercent.Value,
                MaxLengthPercent = (int)numMaxLengthPercent.Value,
                IgnoreLengthIfSourceBelow = (int)numIgnoreLengthBelow.Value,
                ForbiddenCharacters = txtForbiddenCharacters.Text,
                ForbiddenWords = txtForbiddenWords.Text,
                RequiredTerminologyPairs = txtRequiredTerminologyPairs.Text,
                ForbiddenTerminologyPairs = txtForbiddenTerminologyPairs.Text,
                StringExclusions = txtStringExclusions.Text,
                RegexChecklist = txtRegexChecklist.Text,
                SuppressedIssueTypes = txtSuppressedIssueTypes.Text,
                SuppressedSegmentIds = txtSuppressedSegmentIds.Text,
                SuppressedIssuePatterns = txtSuppressedIssuePatterns.Text,
                MaxSegmentChars = (int)numMaxSegmentChars.Value
            };

            // If Save throws, the confirmation and Close are skipped and the form stays open with
            // the user's edits.
            LLMQASettingsStore.Save(settings);
            MessageBox.Show(L("IxdeVel Copilot AI QA settings were saved.", "IxdeVel Copilot AI QA 设置已保存。"), "IxdeVel Copilot AI QA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }

        /// <summary>
        /// Normalizes the stored mode, then looks for an item whose Id matches ignoring case. If
        /// none matches, it selects the last item, AllInOne. For example, an unknown value that
        /// Normalize leaves unmatched falls through to index 2.
        /// </summary>
        private void SelectWorkflowMode(string workflowMode)
        {
            string normalized = LLMQAWorkflowModes.Normalize(workflowMode);
            for (int i = 0; i < this.cmbWorkflowMode.Items.Count; i++)
            {
                WorkflowModeComboItem item = this.cmbWorkflowMode.Items[i] as WorkflowModeComboItem;
                if (item != null && string.Equals(item.Id, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    this.cmbWorkflowMode.SelectedIndex = i;
                    return;
                }
            }
            // Falls back to the last entry, unlike the assessment language and template selectors,
            // which fall back to index 0.
            if (this.cmbWorkflowMode.Items.Count > 0)
            {
                this.cmbWorkflowMode.SelectedIndex = this.cmbWorkflowMode.Items.Count - 1;
            }
        }

        /// <summary>
        /// Null-safe for the combo and for the selection: with nothing selected it passes null to
        /// Normalize, so LLMQAWorkflowModes decides the result.
        /// </summary>
        private string GetSelectedWorkflowMode()
        {
            WorkflowModeComboItem item = this.cmbWorkflowMode == null ? null : this.cmbWorkflowMode.SelectedItem as WorkflowModeComboItem;
            return LLMQAWorkflowModes.Normalize(item == null ? null : item.Id);
        }

        /// <summary>
        /// Same matching as SelectWorkflowMode, but an unmatched value selects index 0, which is
        /// Chinese.
        /// </summary>
        private void SelectAssessmentLanguage(string languageMode)
        {
            string normalized = LLMQAAssessmentLanguageModes.Normalize(languageMode);
            for (int i = 0; i < this.cmbAssessmentLanguage.Items.Count; i++)
            {
                AssessmentLanguageComboItem item = this.cmbAssessmentLanguage.Items[i] as AssessmentLanguageComboItem;
                if (item != null && string.Equals(item.Id, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    this.cmbAssessmentLanguage.SelectedIndex = i;
                    return;
                }
            }
            if (this.cmbAssessmentLanguage.Items.Count > 0)
            {
                this.cmbAssessmentLanguage.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Passes null to Normalize when nothing is selected; UpdateAssessmentLanguageUiState
        /// compares this result with "Custom".
        /// </summary>
        private string GetSelectedAssessmentLanguage()
        {
            AssessmentLanguageComboItem item = this.cmbAssessmentLanguage == null ? null : this.cmbAssessmentLanguage.SelectedItem as AssessmentLanguageComboItem;
            return LLMQAAssessmentLanguageModes.Normalize(item == null ? null : item.Id);
        }

        /// <summary>
        /// Mode defaults: PureAI turns rule checks and AI review off and AI checks on. F8RuleQA and
        /// AllInOne turn all three on. Other checkboxes are left alone.
        /// </summary>
        private void ApplyWorkflowModeDefaults()
        {
            string workflow = GetSelectedWorkflowMode();
            if (this.chkRunRuleChecks != null)
            {
                this.chkRunRuleChecks.Checked = !string.Equals(workflow, "PureAI", StringComparison.OrdinalIgnoreCase);
            }

            if (this.chkRunLlmChecks != null)
            {
                // Setting this raises CheckedChanged only when the value actually changes, so the
                // explicit UpdateAiReviewUiState call below is what covers the case where it was
                // already checked.
                this.chkRunLlmChecks.Checked = true;
            }

            if (this.chkAiReviewRuleIssues != null)
            {
                this.chkAiReviewRuleIssues.Checked = !string.Equals(workflow, "PureAI", StringComparison.OrdinalIgnoreCase);
            }

            UpdateAiReviewUiState();
        }

        /// <summary>
        /// The sample text is picked by language through L and shown in the shared copyable window;
        /// the lines are joined with bare \n, which ShowCopyableReference converts.
        /// </summary>
        private void ShowRuleExamples()
        {
            ShowCopyableReference(
                L("IxdeVel Copilot AI QA Rule Examples", "IxdeVel Copilot AI QA 规则示例"),
                L(
                    "Common examples:\r\n\r\nRequired terms:\ndevelopment safety update report=>Development Safety Update Report/DSUR\ninfusion reaction=>infusion-related reaction\n\nForbidden terms:\nsafety=>efficacy\nadverse event=>side effect\n\nRegex checklist:\nXY-10001=>XY-10001\n\\bSAE\\b=>\\bSAE\\b\nChapter\\s+\\d+=>Section\\s+\\d+\n\nAutomatically covered local risks:\nEmpty target / source=target\nURL, email, file path, placeholder\nCurrency amounts, < > <= >= = operators\n\nString exclusions:\nN/A\nNA\n—\n\nSuggestion: do not add uncertain rules into Regex checklist first. Observe false positives in reports, then tighten gradually.",
                    "常用填写示例：\r\n\r\n必用术语：\n安全性更新报告=>Development Safety Update Report/DSUR\n输液反应=>Infusion reaction\n\n禁用术语：\n安全性=>efficacy\nadverse event=>side effect\n\nRegex Checklist：\nXY-10001=>XY-10001\n\\bSAE\\b=>\\bSAE\\b\n第\\d+章=>Section\\s+\\d+\n\n本地规则自动覆盖的交付风险：\n空译 / 源译相同\nURL、邮箱、文件路径、占位符\n金额币种、< > <= >= = 比较符\n\n字符串排除：\nN/A\nNA\n—\n\n建议：不确定的规则先不要写进 Regex Checklist；先用报告观察误报，再逐步收紧。"));
        }

        private void ShowSuppressionExamples()
        {
            ShowCopyableReference(
                L("IxdeVel Copilot AI QA False-Positive Examples", "IxdeVel Copilot AI QA 误报管理示例"),
                L(
                    "False-positive examples:\r\n\r\nSuppressed issue types:\nMinor:Style\nRule:Other\nRule:Minor:Style\n\nSuppressed segment IDs:\n203\nXY-10001-DSUR-2026-Draft V0.docx.sdlxliff:203\n\nSuppression regex:\nMarch\\s+24,\\s+2026\nlikelyFalsePositive\nXY-10001.*XY\n\nPrinciple: suppression is only for confirmed recurring false positives. Do not use broad rules to hide Major/Critical findings.",
                    "误报管理示例：\r\n\r\n忽略问题类型：\nMinor:Style\nRule:Other\nRule:Minor:Style\n\n忽略句段 ID：\n203\nXY-10001-DSUR-2026-Draft V0.docx.sdlxliff:203\n\n误报正则：\nMarch\\s+24,\\s+2026\nlikelyFalsePositive\nXY-10001.*XY\n\n原则：误报抑制只用于已经确认的重复误报；不要用宽泛规则屏蔽 Major/Critical。"));
        }

        /// <summary>
        /// Builds a throwaway modal form each time; the using block disposes it and its controls
        /// after ShowDialog returns.
        /// </summary>
        private void ShowCopyableReference(string title, string text)
        {
            using (Form form = new Form())
            {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterParent;
                form.Size = new Size(560, 430);
                form.MinimizeBox = false;
                form.MaximizeBox = false;

                // A multiline TextBox breaks lines only on \r\n, so each bare \n is expanded; a
                // null text is shown as empty.
                TextBox txtReference = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Location = new Point(12, 12),
                    Size = new Size(520, 330),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    Text = (text ?? "").Replace("\n", "\r\n")
                };
                form.Controls.Add(txtReference);

                Button copy = new Button
                {
                    Text = L("Copy All", "复制全部"),
                    Location = new Point(330, 352),
                    Size = new Size(90, 30),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                // Copies whatever the read-only box currently shows, i.e. the text after the
                // line-ending conversion.
                copy.Click += delegate { Clipboard.SetText(txtReference.Text); };
                form.Controls.Add(copy);

                Button close = new Button
                {
                    Text = L("Close", "关闭"),
                    Location = new Point(440, 352),
                    Size = new Size(90, 30),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                close.Click += delegate { form.Close(); };
                form.Controls.Add(close);

                // Passing this as owner is what lets CenterParent center the window on the
                // settings form; the call blocks until the window is closed.
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// A blank id becomes "general". Matching uses ==, an ordinal, case-sensitive comparison,
        /// unlike the workflow and language selectors. With no match, the first template is
        /// selected.
        /// </summary>
        private void SelectTemplate(string templateId)
        {
            string normalized = string.IsNullOrWhiteSpace(templateId) ? "general" : templateId;
            for (int i = 0; i < this.cmbProjectTemplate.Items.Count; i++)
            {
                TemplateComboItem item = this.cmbProjectTemplate.Items[i] as TemplateComboItem;
                if (item != null && item.Template != null && item.Template.Id == normalized)
                {
                    this.cmbProjectTemplate.SelectedIndex = i;
                    return;
                }
            }

            if (this.cmbProjectTemplate.Items.Count > 0)
            {
                this.cmbProjectTemplate.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns "general" when nothing is selected or the template or its Id is null, so the
        /// saved id is never null.
        /// </summary>
        private string GetSelectedTemplateId()
        {
            TemplateComboItem item = this.cmbProjectTemplate == null ? null : this.cmbProjectTemplate.SelectedItem as TemplateComboItem;
            return item == null || item.Template == null || item.Template.Id == null ? "general" : item.Template.Id;
        }

        /// <summary>
        /// Copies the selected template into the prompt, confidence, severity, length percent,
        /// case-pattern and terminology/regex controls. Nothing is saved until the user clicks
        /// Save.
        /// </summary>
        private void ApplySelectedTemplateToUi()
        {
            TemplateComboItem item = this.cmbProjectTemplate == null ? null : this.cmbProjectTemplate.SelectedItem as TemplateComboItem;
            LLMQAProjectTemplate template = item == null ? null : item.Template;
            if (template == null)
            {
                return;
            }

            // The custom template id (any case) changes no field; it only reports that the manual
            // values are kept.
            if (string.Equals(template.Id, "custom", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(L("Switched to the Custom template. Current manually entered prompt/threshold/rule settings remain unchanged.", "已切换到“自定义”模板。当前手工填写的提示词、阈值和规则设置将保持不变。"), L("IxdeVel Copilot AI QA Template", "IxdeVel Copilot AI QA 模板"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            txtCustomPrompt.Text = template.CustomPrompt ?? "";
            // Clamps into the control's range before assigning, so Value cannot throw: a template
            // value of 40 becomes Max(40,50)=50, and 120 becomes Min(120,100)=100.
            numConfidence.Value = (decimal)Math.Min(Math.Max(template.MinimumAutoApplyConfidence, (int)numConfidence.Minimum), (int)numConfidence.Maximum);
            // A null template severity list falls back to "Critical,Major,Moderate"; a null prompt
            // or term/regex text clears the box.
            txtSeverities.Text = template.AutoApplySeverities ?? "Critical,Major,Moderate";
            numMinLengthPercent.Value = (decimal)Math.Min(Math.Max(template.MinLengthPercent, (int)numMinLengthPercent.Minimum), (int)numMinLengthPercent.Maximum);
            numMaxLengthPercent.Value = (decimal)Math.Min(Math.Max(template.MaxLengthPercent, (int)numMaxLengthPercent.Minimum), (int)numMaxLengthPercent.Maximum);
            // Assigned even when the checkbox is grayed by the native-verification preference; the
            // new value is still saved.
            chkCasePattern.Checked = template.EnableCasePatternChecks;
            txtRequiredTerminologyPairs.Text = template.RequiredTerminologyPairs ?? "";
            txtForbiddenTerminologyPairs.Text = template.ForbiddenTerminologyPairs ?? "";
            txtRegexChecklist.Text = template.RegexChecklist ?? "";
            // Shows the applied template's name and description on two lines.
            MessageBox.Show(L("Template applied: ", "已应用模板：") + template.Name + Environment.NewLine + template.Description, L("IxdeVel Copilot AI QA Template", "IxdeVel Copilot AI QA 模板"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Disabled means native verification is preferred. Gray controls keep their Checked and
        /// Value and are still written on save; only user edits are blocked.
        /// </summary>
        private void UpdateNativeOverlapUiState()
        {
            bool enabled = !(this.chkPreferNativeVerification != null && this.chkPreferNativeVerification.Checked);
            SetCheckBoxState(this.chkPlaceholder, enabled);
            SetCheckBoxState(this.chkTag, enabled);
            SetCheckBoxState(this.chkWhitespace, enabled);
            SetCheckBoxState(this.chkLength, enabled);
            SetCheckBoxState(this.chkPunctuation, enabled);
            SetCheckBoxState(this.chkDateTime, enabled);
            SetCheckBoxState(this.chkCasePattern, enabled);
            SetNumericState(this.numMinLengthPercent, enabled);
            SetNumericState(this.numMaxLengthPercent, enabled);
            SetNumericState(this.numIgnoreLengthBelow, enabled);
        }

        /// <summary>
        /// The plural/singular box follows the consistency box; unchecking the parent does not
        /// clear the child's value.
        /// </summary>
        private void UpdateConsistencyUiState()
        {
            bool enabled = this.chkConsistency != null && this.chkConsistency.Checked;
            SetCheckBoxState(this.chkPluralSingularConsistency, enabled);
        }

        /// <summary>
        /// Enabled only when the mode is not PureAI and AI checks are on; for example, AllInOne
        /// with AI checks off grays both the AI review checkbox and its batch size.
        /// </summary>
        private void UpdateAiReviewUiState()
        {
            if (this.chkAiReviewRuleIssues == null)
            {
                return;
            }

            bool enabled = !string.Equals(GetSelectedWorkflowMode(), "PureAI", StringComparison.OrdinalIgnoreCase)
                           && this.chkRunLlmChecks != null
                           && this.chkRunLlmChecks.Checked;
            this.chkAiReviewRuleIssues.Enabled = enabled;
            this.chkAiReviewRuleIssues.ForeColor = enabled ? SystemColors.ControlText : Color.Gray;
            if (this.numAiReviewBatchSize != null)
            {
                this.numAiReviewBatchSize.Enabled = enabled;
            }
        }

        /// <summary>
        /// The custom instruction box is editable only while Custom is selected; its text is kept
        /// and saved either way.
        /// </summary>
        private void UpdateAssessmentLanguageUiState()
        {
            if (this.txtCustomAssessmentLanguage == null)
            {
                return;
            }

            bool enabled = string.Equals(GetSelectedAssessmentLanguage(), "Custom", StringComparison.OrdinalIgnoreCase);
            this.txtCustomAssessmentLanguage.Enabled = enabled;
            this.txtCustomAssessmentLanguage.ForeColor = enabled ? SystemColors.ControlText : Color.Gray;
        }

        /// <summary>
        /// Grays the four format boxes when report saving is off. When it is on and every format is
        /// off, it re-checks HTML so at least one format stays selected. This runs only on the
        /// master toggle and at build time, since the format boxes have no handler of their own.
        /// </summary>
        private void UpdateReportFormatUiState()
        {
            bool enabled = this.chkSaveReports != null && this.chkSaveReports.Checked;
            SetCheckBoxState(this.chkSaveHtmlReport, enabled);
            SetCheckBoxState(this.chkSaveCsvReport, enabled);
            SetCheckBoxState(this.chkSaveJsonReport, enabled);
            SetCheckBoxState(this.chkSaveXlsxReport, enabled);
            if (enabled && this.chkSaveHtmlReport != null && this.chkSaveCsvReport != null && this.chkSaveJsonReport != null && this.chkSaveXlsxReport != null
                && !this.chkSaveHtmlReport.Checked && !this.chkSaveCsvReport.Checked && !this.chkSaveJsonReport.Checked && !this.chkSaveXlsxReport.Checked)
            {
                this.chkSaveHtmlReport.Checked = true;
            }
        }

        /// <summary>
        /// Graying uses both Enabled and a gray ForeColor so that the checkbox caption also looks
        /// inactive; a null checkbox is ignored.
        /// </summary>
        private static void SetCheckBoxState(CheckBox checkBox, bool enabled)
        {
            if (checkBox == null)
            {
                return;
            }

            checkBox.Enabled = enabled;
            checkBox.ForeColor = enabled ? SystemColors.ControlText : Color.Gray;
        }

        /// <summary>
        /// NumericUpDown only has its Enabled flag toggled; no color change is applied.
        /// </summary>
        private static void SetNumericState(NumericUpDown numeric, bool enabled)
        {
            if (numeric == null)
            {
                return;
            }

            numeric.Enabled = enabled;
        }

        /// <summary>
        /// ComboBox shows each item through ToString since no DisplayMember is set; a null template
        /// or name shows as an empty entry.
        /// </summary>
        private sealed class TemplateComboItem
        {
            public TemplateComboItem(LLMQAProjectTemplate template)
            {
                this.Template = template;
            }

            public LLMQAProjectTemplate Template { get; private set; }

            public override string ToString()
            {
                return this.Template == null ? "" : this.Template.Name ?? "";
            }
        }

        /// <summary>
        /// Pairs the persisted mode Id with its localized caption; only Id is compared or saved.
        /// </summary>
        private sealed class WorkflowModeComboItem
        {
            public WorkflowModeComboItem(string id, string name)
            {
                this.Id = id;
                this.Name = name;
            }

            public string Id { get; private set; }
            public string Name { get; private set; }

            public override string ToString()
            {
                return this.Name ?? "";
            }
        }

        /// <summary>
        /// Same pairing as WorkflowModeComboItem, for the assessment language ids Chinese, English
        /// and Custom.
        /// </summary>
        private sealed class AssessmentLanguageComboItem
        {
            public AssessmentLanguageComboItem(string id, string name)
            {
                this.Id = id;
                this.Name = name;
            }

            public string Id { get; private set; }
            public string Name { get; private set; }

            public override string ToString()
            {
                return this.Name ?? "";
            }
        }
    }
}
