/*
 * Builds the whole settings page for the AI batch task in code: a docked UserControl holds one
 * auto-scrolling panel, and that panel holds a description label and a series of group boxes with
 * their inputs. A single flag read from IsQualityAssuranceMode decides which groups are added,
 * which inputs are visible, and which label texts and default prompts they carry, so one layout
 * serves both the QA variant and the polish variant. Controls that other members of the partial
 * class need are assigned to fields, and their change handlers are wired here. A running vertical
 * cursor gives each block a first position. Most groups are then passed in a fixed order to
 * ReflowSettingsModules, and layout stays suspended until the last lines.
 */
using Sdl.Core.Settings;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// AI Translation & Polish 批处理任务配置界面
    /// </summary>
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        /// <summary>
        /// Must run before anything reads the control fields it assigns, such as cmbUiLanguage,
        /// chkUseTermbase or txtApiKey. grpMatchThreshold, the hidden context checkboxes and the
        /// hidden prompt boxes are created in both modes, so those fields are never left null by
        /// the mode switch. Only the QA workflow group depends on the mode, and it stays a local
        /// variable.
        /// </summary>
        private void InitializeUI()
        {
            // _control is the outermost UserControl. It is also the owner passed to the modal
            // dialogs and to the purchase page further down, so those windows open in front of
            // this page.
            _control = new UserControl();
            // Layout is suspended on the root here and on _scrollHost below, before any children
            // are added. This keeps the many Controls.Add calls and property changes from each
            // starting a layout pass. Both are resumed at the very end, in reverse order.
            _control.SuspendLayout();
            _control.Dock = DockStyle.Fill;
            // The root has no padding of its own, so the 10-pixel padding on _scrollHost is the
            // only margin around the content.
            _control.Padding = new Padding(0);

            // _scrollHost fills the root and has AutoScroll on. When the stacked groups reach past
            // the visible height, WinForms shows a scrollbar and the groups scroll as one block.
            _scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(10)
            };
            _scrollHost.SuspendLayout();
            // Only _scrollHost is added straight to _control. The description, every group box and
            // everything inside them live under _scrollHost, so they all scroll together.
            _control.Controls.Add(_scrollHost);

            // y is a running top coordinate in _scrollHost pixels. Each block is placed at y, then
            // y grows by the block's height plus a 10-pixel gap. For example, the 40-high
            // description at 10 moves y to 60, and the 58-high language group at 60 moves it to
            // 128.
            int y = 10;

            // ========== 标题说明 ==========
            bool engineIsQA = IsQualityAssuranceMode;
            // The description and many later texts branch on engineIsQA, which is read once from
            // IsQualityAssuranceMode so the whole build uses one consistent mode. Localize is
            // given an English text and a Chinese text for each caption.
            lblDescription = new System.Windows.Forms.Label
            {
                Text = engineIsQA
                    ? Localize("IxdeVel Copilot AI QA runs post-translation batch quality review with local rule QA + AI semantic QA, and exports HTML/CSV/JSON reports.\nConfigure scope, terminology context, QA prompts, API, and cost tracking here. Use \"IxdeVel Copilot AI QA Rules/Templates...\" for templates and detailed rules.",
                        "IxdeVel Copilot AI QA 用于译后批量质检：本地规则 QA + AI 语义 QA，并输出 HTML/CSV/JSON 报告。\n本页配置处理范围、术语参考、QA 提示词、API 与成本追踪；项目模板和本地规则细项在“IxdeVel Copilot AI QA 规则/模板...”中设置。")
                    : Localize("IxdeVel Copilot AI Polish supports match-rate based prompt routing.\nThe system selects the best polish strategy by match rate and tracks token cost.",
                        "IxdeVel Copilot AI Polish 支持基于匹配率的动态 Prompt 路由。\n系统将根据句段的匹配率自动选择最合适的润色策略，并追踪 Token 成本。"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 40),
                ForeColor = System.Drawing.Color.DarkBlue,
                Font = new System.Drawing.Font("Microsoft YaHei", 9F)
            };
            _scrollHost.Controls.Add(lblDescription);
            // Advances by 50: the label's 40-pixel height plus the usual 10-pixel gap.
            y += 50;

            // The language group and the description label are not in the module array handed to
            // ReflowSettingsModules at the end, so they keep the positions computed from y here.
            System.Windows.Forms.GroupBox grpUiLanguage = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Interface Language", "界面语言"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 58)
            };
            System.Windows.Forms.Label lblUiLanguage = new System.Windows.Forms.Label
            {
                Text = Localize("Language:", "语言："),
                Location = new System.Drawing.Point(15, 24),
                Size = new System.Drawing.Size(90, 20)
            };
            grpUiLanguage.Controls.Add(lblUiLanguage);
            // A DropDownList style lets the user pick only from the three items below and never
            // type free text, so the selection always maps to one of their codes.
            cmbUiLanguage = new System.Windows.Forms.ComboBox
            {
                Location = new System.Drawing.Point(110, 21),
                Size = new System.Drawing.Size(240, 22),
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
            };
            // Each item pairs a code with display text. The "System" entry gets a localized
            // caption, while the English and Chinese entries keep fixed native names, so each
            // stays recognisable whichever interface language is active.
            cmbUiLanguage.Items.Add(new UiLanguageComboItem("System", Localize("System (Trados language)", "系统（跟随 Trados 语言）")));
            cmbUiLanguage.Items.Add(new UiLanguageComboItem("en", "English"));
            cmbUiLanguage.Items.Add(new UiLanguageComboItem("zh-CN", "中文"));
            // The items must exist before the saved selection can be applied. The handler is
            // attached only after that, so restoring the stored choice does not run
            // CmbUiLanguage_SelectedIndexChanged as though the user had changed it.
            SetUiLanguageSelectionFromConfig();
            cmbUiLanguage.SelectedIndexChanged += CmbUiLanguage_SelectedIndexChanged;
            grpUiLanguage.Controls.Add(cmbUiLanguage);
            // A grey note beside the combo. Its label states the choice is stored globally and
            // shared by the Editor and the batch settings.
            System.Windows.Forms.Label lblUiLanguageScope = new System.Windows.Forms.Label
            {
                Text = Localize("Saved globally for Editor and batch settings.", "全局保存，Editor 与批任务界面共用。"),
                Location = new System.Drawing.Point(365, 24),
                Size = new System.Drawing.Size(220, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpUiLanguage.Controls.Add(lblUiLanguageScope);
            _scrollHost.Controls.Add(grpUiLanguage);
            // The 58-pixel group plus the 10-pixel gap moves y from 60 to 128. In QA mode the
            // workflow group starts there; in polish mode the status scope group does.
            y += 68;

            // grpQaWorkflow stays null outside QA mode. That null is read twice at the end: once
            // to choose the layout top, and once as the first entry of the module array.
            System.Windows.Forms.GroupBox grpQaWorkflow = null;
            if (engineIsQA)
            {
                grpQaWorkflow = new System.Windows.Forms.GroupBox
                {
                    Text = Localize("IxdeVel Copilot AI QA Workflow", "IxdeVel Copilot AI QA 工作流"),
                    Location = new System.Drawing.Point(10, y),
                    Size = new System.Drawing.Size(545, 88)
                };

                var btnFirstRunGuide = new System.Windows.Forms.Button
                {
                    Text = Localize("First-Run Guide...", "首次配置向导..."),
                    Location = new System.Drawing.Point(15, 24),
                    Size = new System.Drawing.Size(130, 26),
                    BackColor = System.Drawing.Color.LightGoldenrodYellow
                };
                // The handler creates the guide dialog on each click and shows it modally with
                // _control as owner. The using block disposes it as soon as ShowDialog returns,
                // whatever the dialog result.
                btnFirstRunGuide.Click += (s, args) =>
                {
                    using (var dlg = new FirstRunGuideForm())
                    {
                        dlg.ShowDialog(_control);
                    }
                };
                grpQaWorkflow.Controls.Add(btnFirstRunGuide);

                var btnOpenAiQaSettings = new System.Windows.Forms.Button
                {
                    Text = Localize("IxdeVel Copilot AI QA Rules/Templates...", "IxdeVel Copilot AI QA 规则/模板..."),
                    Location = new System.Drawing.Point(155, 24),
                    Size = new System.Drawing.Size(145, 26),
                    BackColor = System.Drawing.Color.AliceBlue
                };
                // Each click opens a new rules and templates dialog modally, owned by _control,
                // and disposes it when it closes.
                btnOpenAiQaSettings.Click += (s, args) =>
                {
                    using (var dlg = new LLMQASettingsForm())
                    {
                        dlg.ShowDialog(_control);
                    }

                    // Runs after the dialog has closed, whatever button closed it, so values
                    // changed in the rules dialog are pulled back into this page's controls before
                    // the user continues.
                    ApplyQaSettingsToUi();
                };
                grpQaWorkflow.Controls.Add(btnOpenAiQaSettings);

                // The tip sits at y 56 under the two buttons. 56 plus its 20-pixel height is 76,
                // which fits the 88-pixel group.
                var lblQaWorkflowTip = new System.Windows.Forms.Label
                {
                    Text = Localize("Tip: run Trados native verification first, then use IxdeVel Copilot AI QA for semantic review, project rules, and location-marked reports.",
                    "建议：先运行 Trados 原生验证，再用 IxdeVel Copilot AI QA 做语义、项目规则和带定位标记的报告补充。"),
                    Location = new System.Drawing.Point(15, 56),
                    Size = new System.Drawing.Size(515, 20),
                    ForeColor = System.Drawing.Color.DimGray
                };
                grpQaWorkflow.Controls.Add(lblQaWorkflowTip);
                _scrollHost.Controls.Add(grpQaWorkflow);
                // 88-pixel group plus 10-pixel gap. Only QA mode advances y here; in polish mode
                // the status group reuses 128.
                y += 98;
            }

            // ========== 句段状态处理范围 ==========
            grpStatusFilter = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Segment Status Scope", "句段状态处理范围"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 300)
            };

            // The status scope defaults are: locked segments off, only Unspecified checked among
            // the seven confirmation states, both skip options off, and keep original status on.
            // By the labels, a fresh page processes only unlocked Unspecified segments and leaves
            // their status unchanged.
            chkProcessLocked = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Process locked segments (off by default)", "处理锁定句段（默认不处理）"),
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(300, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessLocked);

            // The label marks the seven state boxes below as checked = process. The two skip boxes
            // further down invert that meaning, so checked there means the segment is left alone.
            var lblStatusFilterBy = new System.Windows.Forms.Label
            {
                Text = Localize("Segment confirmation status (checked = process)", "处理确认状态（勾选=处理）"),
                Location = new System.Drawing.Point(15, 50),
                Size = new System.Drawing.Size(260, 20)
            };
            grpStatusFilter.Controls.Add(lblStatusFilterBy);

            // The state checkboxes sit 22 pixels apart, from 72 down to 204. The first three are
            // 220 wide; the longer captions from Translation Rejected on get 300.
            chkProcessStatusUnspecified = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Unspecified", "未翻译"),
                Location = new System.Drawing.Point(15, 72),
                Size = new System.Drawing.Size(220, 20),
                Checked = true
            };
            grpStatusFilter.Controls.Add(chkProcessStatusUnspecified);

            chkProcessStatusDraft = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Draft", "草稿"),
                Location = new System.Drawing.Point(15, 94),
                Size = new System.Drawing.Size(220, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessStatusDraft);

            chkProcessStatusTranslated = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Translated", "已翻译"),
                Location = new System.Drawing.Point(15, 116),
                Size = new System.Drawing.Size(220, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessStatusTranslated);

            chkProcessStatusRejectedTranslation = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Translation Rejected", "翻译拒绝"),
                Location = new System.Drawing.Point(15, 138),
                Size = new System.Drawing.Size(300, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessStatusRejectedTranslation);

            chkProcessStatusApprovedTranslation = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Translation Approved", "翻译批准"),
                Location = new System.Drawing.Point(15, 160),
                Size = new System.Drawing.Size(300, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessStatusApprovedTranslation);

            chkProcessStatusRejectedSignOff = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Sign-off Rejected", "签发拒绝"),
                Location = new System.Drawing.Point(15, 182),
                Size = new System.Drawing.Size(300, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessStatusRejectedSignOff);

            chkProcessStatusApprovedSignOff = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Sign-off Approved", "签发批准"),
                Location = new System.Drawing.Point(15, 204),
                Size = new System.Drawing.Size(300, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkProcessStatusApprovedSignOff);

            // The gap widens to 28 pixels here, from 204 to 232, which visually separates the two
            // skip options from the confirmation state list.
            chkFilterHundredPercent = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Skip 100% match segments (checked = skip)", "跳过 100% 匹配句段（勾选=不处理）"),
                Location = new System.Drawing.Point(15, 232),
                Size = new System.Drawing.Size(340, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkFilterHundredPercent);

            chkFilterContextMatch = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Skip CM context-match segments (checked = skip)", "跳过 CM 上下文匹配句段（勾选=不处理）"),
                Location = new System.Drawing.Point(15, 254),
                Size = new System.Drawing.Size(360, 20),
                Checked = false
            };
            grpStatusFilter.Controls.Add(chkFilterContextMatch);

            // The last row sits at 276. 276 plus 20 is 296, which just fits inside the 300-pixel
            // group.
            chkKeepConfirmationLevel = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Keep original segment status (on by default)", "句段状态保持不变（默认保持）"),
                Location = new System.Drawing.Point(15, 276),
                Size = new System.Drawing.Size(300, 20),
                Checked = true
            };
            grpStatusFilter.Controls.Add(chkKeepConfirmationLevel);

            _scrollHost.Controls.Add(grpStatusFilter);
            // The 300-pixel group plus the 10-pixel gap.
            y += 310;

            // ========== 模糊匹配下限阈值 ==========
            grpMatchThreshold = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Fuzzy Match Lower Bound", "模糊匹配下限阈值"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 138)
            };

            var lblThreshold = new System.Windows.Forms.Label
            {
                Text = Localize("Fuzzy lower bound (below treated as No Match):", "模糊匹配下限（低于此值按 No Match 处理）："),
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(280, 20)
            };
            grpMatchThreshold.Controls.Add(lblThreshold);

            // The bound runs from 0 to 100 with a default of 70. Increment 5 only affects the
            // arrow keys and spin buttons (70, 75, 80…), so a typed value such as 72 is still
            // accepted.
            numFuzzyLowerBound = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(300, 23),
                Size = new System.Drawing.Size(80, 20),
                Minimum = 0,
                Maximum = 100,
                Value = 70,
                Increment = 5
            };
            grpMatchThreshold.Controls.Add(numFuzzyLowerBound);

            // A plain "%" suffix placed just right of the spinner: 300 plus 80 is 380, and the
            // suffix starts at 385.
            var lblPercent1 = new System.Windows.Forms.Label
            {
                Text = "%",
                Location = new System.Drawing.Point(385, 25),
                Size = new System.Drawing.Size(20, 20)
            };
            grpMatchThreshold.Controls.Add(lblPercent1);

            chkEnableCustomFuzzyRange = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Only process fuzzy match range (custom min-max)", "仅处理特定 fuzzy 区间（自定义最小-最大）"),
                Location = new System.Drawing.Point(15, 56),
                Size = new System.Drawing.Size(360, 20),
                Checked = false
            };
            // Checked is set to false in the initializer before this handler is attached, so
            // building the page does not run ChkEnableCustomFuzzyRange_CheckedChanged. The two
            // range spinners below start disabled to match the unchecked box.
            chkEnableCustomFuzzyRange.CheckedChanged += ChkEnableCustomFuzzyRange_CheckedChanged;
            grpMatchThreshold.Controls.Add(chkEnableCustomFuzzyRange);

            var lblCustomFuzzyRange = new System.Windows.Forms.Label
            {
                Text = Localize("Custom fuzzy range:", "自定义 fuzzy 区间："),
                Location = new System.Drawing.Point(35, 84),
                Size = new System.Drawing.Size(120, 20)
            };
            grpMatchThreshold.Controls.Add(lblCustomFuzzyRange);

            // The custom range defaults to 70–99 in steps of 1. Both spinners share
            // FuzzyRange_ValueChanged, which is attached after their initial values are set, so
            // the defaults raise no event.
            numFuzzyRangeMin = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(165, 82),
                Size = new System.Drawing.Size(60, 20),
                Minimum = 0,
                Maximum = 100,
                Value = 70,
                Increment = 1,
                Enabled = false
            };
            numFuzzyRangeMin.ValueChanged += FuzzyRange_ValueChanged;
            grpMatchThreshold.Controls.Add(numFuzzyRangeMin);

            var lblCustomFuzzyRangeSep = new System.Windows.Forms.Label
            {
                Text = "~",
                Location = new System.Drawing.Point(232, 84),
                Size = new System.Drawing.Size(12, 20)
            };
            grpMatchThreshold.Controls.Add(lblCustomFuzzyRangeSep);

            numFuzzyRangeMax = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(250, 82),
                Size = new System.Drawing.Size(60, 20),
                Minimum = 0,
                Maximum = 100,
                Value = 99,
                Increment = 1,
                Enabled = false
            };
            numFuzzyRangeMax.ValueChanged += FuzzyRange_ValueChanged;
            grpMatchThreshold.Controls.Add(numFuzzyRangeMax);

            var lblCustomFuzzyRangePct = new System.Windows.Forms.Label
            {
                Text = "%",
                Location = new System.Drawing.Point(315, 84),
                Size = new System.Drawing.Size(18, 20)
            };
            grpMatchThreshold.Controls.Add(lblCustomFuzzyRangePct);

            // The threshold group is built and filled in both modes but added to _scrollHost only
            // in polish mode. In QA mode it has no parent and is never shown, and y does not
            // advance past it.
            if (!engineIsQA)
            {
                _scrollHost.Controls.Add(grpMatchThreshold);
                // The 138-pixel group plus the 10-pixel gap.
                y += 148;
            }

            // ========== Prompt 上下文控制 ==========
            grpPromptContext = new System.Windows.Forms.GroupBox
            {
                Text = engineIsQA ? Localize("IxdeVel Copilot AI QA Context", "IxdeVel Copilot AI QA 参考信息") : Localize("Prompt Context", "Prompt 参考信息"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, engineIsQA ? 70 : 150)
            };

            // In QA mode this box is hidden but still added with Checked true. Code reading
            // chkUseDocStructure.Checked therefore sees true even though the user cannot change
            // it. The context and TM boxes below behave the same way, keeping false and true
            // respectively.
            chkUseDocStructure = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Attach segment structure (Table Cell / Heading etc.)", "附加句段文档结构（如 Table Cell / Heading）"),
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(515, 20),
                Checked = true,
                Visible = !engineIsQA
            };
            grpPromptContext.Controls.Add(chkUseDocStructure);

            chkUseContext = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Attach nearby context (+/-2 segments, auto-length control)", "附加相邻上下文（前2后2，自动控长）"),
                Location = new System.Drawing.Point(15, 50),
                Size = new System.Drawing.Size(515, 20),
                Checked = false,
                Visible = !engineIsQA
            };
            grpPromptContext.Controls.Add(chkUseContext);

            // The termbase option is the only one visible in both modes. In QA mode it moves up to
            // y 25, the slot left empty by the hidden structure box, which is why the group
            // shrinks to 70 pixels. It defaults to checked either way.
            chkUseTermbase = new System.Windows.Forms.CheckBox
            {
                Text = engineIsQA ? Localize("Use termbase for terminology QA and append term hits to IxdeVel Copilot AI QA prompts", "使用项目术语库进行术语 QA，并附加术语命中到 IxdeVel Copilot AI QA Prompt")
                                    : Localize("Attach termbase references (requires loaded termbase in project)", "附加术语库参考（需项目已加载术语库）"),
                Location = new System.Drawing.Point(15, engineIsQA ? 25 : 75),
                Size = new System.Drawing.Size(515, 20),
                Checked = true
            };
            grpPromptContext.Controls.Add(chkUseTermbase);

            // In polish mode the four options sit at 25, 50, 75 and 100. The last one ends at 120,
            // inside the 150-pixel group.
            chkUseTranslationMemory = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Attach best TM fuzzy hit and source diff (local .sdltm)", "附加最佳 TM fuzzy 命中和源文差异（本地 .sdltm）"),
                Location = new System.Drawing.Point(15, 100),
                Size = new System.Drawing.Size(515, 20),
                Checked = true,
                Visible = !engineIsQA
            };
            grpPromptContext.Controls.Add(chkUseTranslationMemory);

            _scrollHost.Controls.Add(grpPromptContext);
            // Advances by the group height chosen above plus the 10-pixel gap: 80 in QA mode, 160
            // in polish mode.
            y += engineIsQA ? 80 : 160;

            // ========== 分层提示词编辑 ==========
            grpPrompts = new System.Windows.Forms.GroupBox
            {
                Text = engineIsQA ? Localize("IxdeVel Copilot AI QA Prompt (Editable)", "IxdeVel Copilot AI QA 提示词（可编辑）") : Localize("Tiered Prompts (Editable)", "分层提示词（可编辑）"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, engineIsQA ? 145 : 180)
            };

            // In QA mode the first label and text box are reused for the custom QA prompt.
            // txtPromptTier1 therefore holds either the Tier 1 prompt or the QA prompt, depending
            // on the mode the page was built in.
            var lblTier1 = new System.Windows.Forms.Label
            {
                Text = engineIsQA ? Localize("Custom QA prompt (appended to built-in QA instructions)", "QA 自定义提示词（追加到内置 QA 指令）") : Localize("Tier 1 (CM/PM/100%)", "Tier 1（CM/PM/100%）"),
                Location = new System.Drawing.Point(15, 20),
                Size = new System.Drawing.Size(515, 20)
            };
            grpPrompts.Controls.Add(lblTier1);

            // In QA mode the box is 70 high and ends at 112, leaving room for the note at 116. In
            // polish mode it is 40 high and ends at 82, clear of the Tier 2 label at 90. The
            // default text switches with the mode as well.
            txtPromptTier1 = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(15, 42),
                Size = new System.Drawing.Size(515, engineIsQA ? 70 : 40),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = engineIsQA ? DefaultAiQaCustomPrompt : SimplifiedTier1UserPrompt
            };
            grpPrompts.Controls.Add(txtPromptTier1);

            // The note exists only in QA mode. It sits at 116; 116 plus 20 is 136, inside the
            // 145-pixel QA group.
            if (engineIsQA)
            {
                var lblTier1Note = new System.Windows.Forms.Label
                {
                    Text = Localize("Leave blank to use only built-in IxdeVel Copilot AI QA instructions. Add project standards, client constraints, and domain focus here.",
                        "留空时仅使用内置 IxdeVel Copilot AI QA 指令；此处适合写项目额外标准、客户禁忌和领域重点。"),
                    Location = new System.Drawing.Point(15, 116),
                    Size = new System.Drawing.Size(515, 20),
                    ForeColor = System.Drawing.Color.DimGray
                };
                grpPrompts.Controls.Add(lblTier1Note);
            }

            // The Tier 2 and Tier 3 labels and boxes, and the Tier 3 role box, are always created
            // and only hidden in QA mode. Each still carries its default text, so the fields hold
            // those defaults in both modes.
            var lblTier2 = new System.Windows.Forms.Label
            {
                Text = Localize("Tier 2 (lower-bound to 99%)", "Tier 2（下限阈值-99%）"),
                Location = new System.Drawing.Point(15, 90),
                Size = new System.Drawing.Size(280, 20),
                Visible = !engineIsQA
            };
            grpPrompts.Controls.Add(lblTier2);

            txtPromptTier2 = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(15, 112),
                Size = new System.Drawing.Size(515, 40),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = SimplifiedTier2UserPrompt,
                Visible = !engineIsQA
            };
            grpPrompts.Controls.Add(txtPromptTier2);

            var lblTier3 = new System.Windows.Forms.Label
            {
                Text = Localize("Tier 3 (low match)", "Tier 3（低匹配）"),
                Location = new System.Drawing.Point(15, 160),
                Size = new System.Drawing.Size(280, 20),
                Visible = !engineIsQA
            };
            grpPrompts.Controls.Add(lblTier3);

            // The Tier 3 box spans 182 to 222, which already lies outside the 180-pixel height the
            // group was created with.
            txtPromptTier3 = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(15, 182),
                Size = new System.Drawing.Size(515, 40),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = SimplifiedTier3UserPrompt,
                Visible = !engineIsQA
            };
            grpPrompts.Controls.Add(txtPromptTier3);

            var lblTier3Role = new System.Windows.Forms.Label
            {
                Text = Localize("Tier 3 custom role (optional)", "Tier 3 自定义角色（可选）"),
                Location = new System.Drawing.Point(15, 228),
                Size = new System.Drawing.Size(320, 20),
                Visible = !engineIsQA
            };
            grpPrompts.Controls.Add(lblTier3Role);

            // The role box spans 250 to 290, which is the lowest point of any prompt control in
            // polish mode.
            txtPromptRoleTier3 = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(15, 250),
                Size = new System.Drawing.Size(515, 40),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = AIBatchSettings.DefaultPromptRoleTier3,
                Visible = !engineIsQA
            };
            grpPrompts.Controls.Add(txtPromptRoleTier3);
            // Resizes the group after its contents are placed. In polish mode 300 is needed to
            // hold the role box ending at 290, while the initial 180 would clip everything from
            // the Tier 3 box at 182 downward. In QA mode the height stays 145.
            grpPrompts.Size = new System.Drawing.Size(545, engineIsQA ? 145 : 300);
            _scrollHost.Controls.Add(grpPrompts);
            // Advances by the final height rather than the one given at creation: 300 plus 10 in
            // polish mode, 145 plus 10 in QA mode.
            y += engineIsQA ? 155 : 310;

            // ========== 客户风格指南 ==========
            grpStyleGuide = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Style Guide", "客户风格指南"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 158)
            };

            var lblStyleGuideProfile = new System.Windows.Forms.Label
            {
                Text = "Profile：",
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(70, 20)
            };
            grpStyleGuide.Controls.Add(lblStyleGuideProfile);

            // The profile combo is created with no items, and its SelectedIndexChanged handler is
            // wired straight away. Any item selected after this point, by code or by the user,
            // runs CmbStyleGuideProfile_SelectedIndexChanged.
            cmbStyleGuideProfile = new System.Windows.Forms.ComboBox
            {
                Location = new System.Drawing.Point(90, 23),
                Size = new System.Drawing.Size(300, 20),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbStyleGuideProfile.SelectedIndexChanged += CmbStyleGuideProfile_SelectedIndexChanged;
            grpStyleGuide.Controls.Add(cmbStyleGuideProfile);

            // The Auto and Manage buttons sit to the right of the combo: 90 plus 300 is 390, Auto
            // starts at 400, and Manage at 468 ends at 530.
            btnStyleGuideAuto = new System.Windows.Forms.Button
            {
                Text = Localize("Auto", "自动匹配"),
                Location = new System.Drawing.Point(400, 21),
                Size = new System.Drawing.Size(62, 24)
            };
            btnStyleGuideAuto.Click += BtnStyleGuideAuto_Click;
            grpStyleGuide.Controls.Add(btnStyleGuideAuto);

            btnStyleGuideManage = new System.Windows.Forms.Button
            {
                Text = Localize("Manage...", "管理..."),
                Location = new System.Drawing.Point(468, 21),
                Size = new System.Drawing.Size(62, 24)
            };
            btnStyleGuideManage.Click += BtnStyleGuideManage_Click;
            grpStyleGuide.Controls.Add(btnStyleGuideManage);

            // Three grey status lines start with placeholder text: Auto selection, no recognised
            // project context and no matched rule. They are fields, so other members can replace
            // the text.
            lblStyleGuideSource = new System.Windows.Forms.Label
            {
                Text = Localize("Selection: Auto", "选择方式：Auto"),
                Location = new System.Drawing.Point(15, 55),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpStyleGuide.Controls.Add(lblStyleGuideSource);

            lblStyleGuideContext = new System.Windows.Forms.Label
            {
                Text = Localize("Project Context: N/A", "项目上下文：未识别"),
                Location = new System.Drawing.Point(15, 78),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpStyleGuide.Controls.Add(lblStyleGuideContext);

            lblStyleGuideRule = new System.Windows.Forms.Label
            {
                Text = Localize("Matched Rule: N/A", "匹配命中规则：N/A"),
                Location = new System.Drawing.Point(15, 98),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpStyleGuide.Controls.Add(lblStyleGuideRule);

            _scrollHost.Controls.Add(grpStyleGuide);
            // The 158-pixel group plus the 10-pixel gap.
            y += 168;

            // grpConfigTransfer is a local rather than a field. After this method it can be
            // reached only through _scrollHost.Controls or the module array passed to
            // ReflowSettingsModules.
            var grpConfigTransfer = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Global Config Import/Export", "全局配置导入/导出"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 88)
            };

            // The export and import buttons sit side by side at x 15 and 152, on the first row at
            // y 24.
            var btnExportGlobalSettings = new System.Windows.Forms.Button
            {
                Text = Localize("Export Global Config...", "导出全局配置..."),
                Location = new System.Drawing.Point(15, 24),
                Size = new System.Drawing.Size(130, 24)
            };
            btnExportGlobalSettings.Click += BtnExportGlobalSettings_Click;
            grpConfigTransfer.Controls.Add(btnExportGlobalSettings);

            var btnImportGlobalSettings = new System.Windows.Forms.Button
            {
                Text = Localize("Import Global Config...", "导入全局配置..."),
                Location = new System.Drawing.Point(152, 24),
                Size = new System.Drawing.Size(130, 24)
            };
            btnImportGlobalSettings.Click += BtnImportGlobalSettings_Click;
            grpConfigTransfer.Controls.Add(btnImportGlobalSettings);

            var lblConfigTransferHint = new System.Windows.Forms.Label
            {
                Text = Localize("Supports module-based import/export. Secrets are excluded by default.", "支持按模块选择导入导出；默认不包含密钥类配置。"),
                Location = new System.Drawing.Point(15, 54),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpConfigTransfer.Controls.Add(lblConfigTransferHint);

            // Shares the first row with the two buttons at x 300, ending at 520. It is a field,
            // unchecked by default.
            chkPersistAfterImport = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Persist imported config immediately (off by default)", "导入后立即落盘（默认关闭）"),
                Location = new System.Drawing.Point(300, 26),
                Size = new System.Drawing.Size(220, 20),
                Checked = false
            };
            grpConfigTransfer.Controls.Add(chkPersistAfterImport);

            // The log button takes (15, 54), the hint label's first position. That is why the
            // label is moved to the right just below.
            var btnOpenLocalLogs = new System.Windows.Forms.Button
            {
                Text = Localize("Open Local Log Folder", "打开本地日志目录"),
                Location = new System.Drawing.Point(15, 54),
                Size = new System.Drawing.Size(130, 24)
            };
            btnOpenLocalLogs.Click += (s, e) =>
            {
                // GetLocalDataDirectoryPath is called inside the lambda, so the folder path is
                // resolved on each click rather than once when the page is built.
                OpenPathInExplorer(GetLocalDataDirectoryPath());
            };
            grpConfigTransfer.Controls.Add(btnOpenLocalLogs);
            // Moves the hint to x 152, in line with the import button above. The narrower
            // 365-pixel width makes it end at 517, inside the 545-pixel group, beside the log
            // button instead of underneath it.
            lblConfigTransferHint.Location = new System.Drawing.Point(152, 56);
            lblConfigTransferHint.Size = new System.Drawing.Size(365, 20);

            _scrollHost.Controls.Add(grpConfigTransfer);
            // The 88-pixel group plus the 10-pixel gap.
            y += 98;

            // ========== 成本控制 ==========
            grpCostControl = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Cost Control", "成本控制"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 175)
            };

            // Token tracking is on by default. Per its label, usage is written to a local CSV
            // file.
            chkEnableTokenTracking = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Enable token tracking (write usage to local CSV)", "启用 Token 追踪（记录消耗到本地 CSV）"),
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(280, 20),
                Checked = true
            };
            grpCostControl.Controls.Add(chkEnableTokenTracking);

            var lblTokenBudget = new System.Windows.Forms.Label
            {
                Text = Localize("Token budget (tokens, 0 = unlimited):", "Token 预算上限（tokens，0=无限制）："),
                Location = new System.Drawing.Point(15, 50),
                Size = new System.Drawing.Size(220, 20)
            };
            grpCostControl.Controls.Add(lblTokenBudget);

            // The budget ranges from 0 to 10,000,000 tokens, and the label defines 0 as unlimited.
            // ThousandsSeparator displays a value such as 1500000 as 1,500,000.
            numTokenBudgetLimit = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(240, 48),
                Size = new System.Drawing.Size(100, 20),
                Minimum = 0,
                Maximum = 10000000,
                Value = 0,
                ThousandsSeparator = true
            };
            grpCostControl.Controls.Add(numTokenBudgetLimit);

            var lblTokenBudgetStrategy = new System.Windows.Forms.Label
            {
                Text = Localize("Budget strategy:", "预算策略："),
                Location = new System.Drawing.Point(355, 50),
                Size = new System.Drawing.Size(95, 20)
            };
            grpCostControl.Controls.Add(lblTokenBudgetStrategy);

            // Each strategy item pairs a fixed code (EstimateOnly, WarnOnly, StopOnOverBudget)
            // with a localized caption. No selected index is set here, so the combo starts with
            // nothing selected.
            cmbTokenBudgetStrategy = new System.Windows.Forms.ComboBox
            {
                Location = new System.Drawing.Point(450, 48),
                Size = new System.Drawing.Size(150, 20),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbTokenBudgetStrategy.Items.Add(new TokenBudgetStrategyItem("EstimateOnly", Localize("Estimate only", "仅预估")));
            cmbTokenBudgetStrategy.Items.Add(new TokenBudgetStrategyItem("WarnOnly", Localize("Warn if exceeded", "超额提醒")));
            cmbTokenBudgetStrategy.Items.Add(new TokenBudgetStrategyItem("StopOnOverBudget", Localize("Stop if exceeded", "超额停止")));
            grpCostControl.Controls.Add(cmbTokenBudgetStrategy);

            var lblInputPrice = new System.Windows.Forms.Label
            {
                Text = Localize("Input token price ($/M):", "Input Token 单价（$/百万）："),
                Location = new System.Drawing.Point(15, 75),
                Size = new System.Drawing.Size(200, 20)
            };
            grpCostControl.Controls.Add(lblInputPrice);

            // Per the labels, prices are in dollars per million tokens. Input defaults to 5.00 and
            // output to 15.00. Both allow 0 to 1000, with two decimals and steps of 0.5.
            numInputTokenPrice = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(220, 73),
                Size = new System.Drawing.Size(100, 20),
                Minimum = 0,
                Maximum = 1000,
                Value = 5.0m,
                DecimalPlaces = 2,
                Increment = 0.5m
            };
            grpCostControl.Controls.Add(numInputTokenPrice);

            var lblOutputPrice = new System.Windows.Forms.Label
            {
                Text = Localize("Output token price ($/M):", "Output Token 单价（$/百万）："),
                Location = new System.Drawing.Point(15, 100),
                Size = new System.Drawing.Size(200, 20)
            };
            grpCostControl.Controls.Add(lblOutputPrice);

            numOutputTokenPrice = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(220, 98),
                Size = new System.Drawing.Size(100, 20),
                Minimum = 0,
                Maximum = 1000,
                Value = 15.0m,
                DecimalPlaces = 2,
                Increment = 0.5m
            };
            grpCostControl.Controls.Add(numOutputTokenPrice);

            var lblInputCacheHitPrice = new System.Windows.Forms.Label
            {
                Text = Localize("Input cache-hit price ($/M):", "Cache 命中 Input 单价（$/百万）："),
                Location = new System.Drawing.Point(15, 125),
                Size = new System.Drawing.Size(200, 20)
            };
            grpCostControl.Controls.Add(lblInputCacheHitPrice);

            // The cache-hit price needs three decimal places. Its 0.028 default and 0.005 step
            // would otherwise be displayed rounded, for example as 0.03.
            numInputCacheHitTokenPrice = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(220, 123),
                Size = new System.Drawing.Size(100, 20),
                Minimum = 0,
                Maximum = 1000,
                Value = 0.028m,
                DecimalPlaces = 3,
                Increment = 0.005m
            };
            grpCostControl.Controls.Add(numInputCacheHitTokenPrice);

            _scrollHost.Controls.Add(grpCostControl);
            // The 175-pixel group plus the 10-pixel gap.
            y += 185;

            // ========== API配置 ==========
            grpApiConfig = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Plugin Access & AI Model API", "插件授权与 AI 模型 API"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 340)
            };

            var lblAuthMode = new System.Windows.Forms.Label
            {
                Text = Localize("Plugin access:", "插件授权："),
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(80, 20)
            };
            grpApiConfig.Controls.Add(lblAuthMode);

            // rbAuthByok and rbAuthLicense share grpApiConfig as parent, so WinForms makes them
            // mutually exclusive. Neither is checked when created. Both radios and the license
            // text box report changes to the same AuthModeControl_ValueChanged handler.
            rbAuthByok = new System.Windows.Forms.RadioButton
            {
                Text = Localize("Free / Trial", "免费 / 试用"),
                Location = new System.Drawing.Point(100, 23),
                Size = new System.Drawing.Size(95, 22)
            };
            rbAuthByok.CheckedChanged += AuthModeControl_ValueChanged;
            grpApiConfig.Controls.Add(rbAuthByok);

            rbAuthLicense = new System.Windows.Forms.RadioButton
            {
                Text = Localize("License key", "授权码"),
                Location = new System.Drawing.Point(200, 23),
                Size = new System.Drawing.Size(90, 22)
            };
            rbAuthLicense.CheckedChanged += AuthModeControl_ValueChanged;
            grpApiConfig.Controls.Add(rbAuthLicense);

            var lblLicenseKey = new System.Windows.Forms.Label
            {
                Text = Localize("Plugin license:", "插件授权码："),
                Location = new System.Drawing.Point(295, 25),
                Size = new System.Drawing.Size(92, 20)
            };
            grpApiConfig.Controls.Add(lblLicenseKey);

            // The license key is masked with the system password character and is kept narrow (92
            // pixels) so the Buy button still fits at 483 to 525.
            txtLicenseKey = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(388, 23),
                Size = new System.Drawing.Size(92, 20),
                UseSystemPasswordChar = true
            };
            txtLicenseKey.TextChanged += AuthModeControl_ValueChanged;
            grpApiConfig.Controls.Add(txtLicenseKey);

            btnBuyLicense = new System.Windows.Forms.Button
            {
                Text = Localize("Buy", "Buy"),
                Location = new System.Drawing.Point(483, 21),
                Size = new System.Drawing.Size(42, 24)
            };
            // Opens the purchase page through PurchaseLauncher, passing _control as the owner,
            // each time Buy is clicked.
            btnBuyLicense.Click += (s, args) => PurchaseLauncher.OpenPurchasePage(_control);
            grpApiConfig.Controls.Add(btnBuyLicense);

            lblAuthModeHint = new System.Windows.Forms.Label
            {
                Text = Localize("Plugin access controls feature limits; model API settings below control AI calls.", "插件访问控制功能限制；下方模型 API 设置控制 AI 调用。"),
                Location = new System.Drawing.Point(15, 52),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpApiConfig.Controls.Add(lblAuthModeHint);

            // The license status label starts with empty text. It is 405 wide so that it ends at
            // 420, just before the Activate button at 430.
            lblLicenseStatus = new System.Windows.Forms.Label
            {
                Text = "",
                Location = new System.Drawing.Point(15, 70),
                Size = new System.Drawing.Size(405, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpApiConfig.Controls.Add(lblLicenseStatus);

            btnActivateLicense = new System.Windows.Forms.Button
            {
                Text = Localize("Activate", "激活"),
                Location = new System.Drawing.Point(430, 66),
                Size = new System.Drawing.Size(95, 24)
            };
            btnActivateLicense.Click += BtnActivateLicense_Click;
            grpApiConfig.Controls.Add(btnActivateLicense);

            // In an internal unlimited build, the first radio is relabelled and selected, and the
            // license option is disabled. AuthModeControl_ValueChanged is already attached at this
            // point, so changing rbAuthByok.Checked from false to true raises it during
            // construction. rbAuthLicense.Checked is already false, so that assignment raises
            // nothing.
            if (LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                rbAuthByok.Text = Localize("Internal", "Internal");
                rbAuthByok.Checked = true;
                rbAuthLicense.Checked = false;
                rbAuthLicense.Enabled = false;
            }

            var lblApiProfile = new System.Windows.Forms.Label
            {
                Text = Localize("API profile:", "接口策略："),
                Location = new System.Drawing.Point(15, 95),
                Size = new System.Drawing.Size(80, 20)
            };
            grpApiConfig.Controls.Add(lblApiProfile);

            // The API profile combo also starts empty, with CmbApiProfile_SelectedIndexChanged
            // wired immediately. Later selections of any kind run that handler.
            cmbApiProfile = new System.Windows.Forms.ComboBox
            {
                Location = new System.Drawing.Point(100, 93),
                Size = new System.Drawing.Size(300, 20),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbApiProfile.SelectedIndexChanged += CmbApiProfile_SelectedIndexChanged;
            grpApiConfig.Controls.Add(cmbApiProfile);

            btnApiProfileAuto = new System.Windows.Forms.Button
            {
                Text = Localize("Auto", "自动"),
                Location = new System.Drawing.Point(405, 92),
                Size = new System.Drawing.Size(55, 24)
            };
            btnApiProfileAuto.Click += BtnApiProfileAuto_Click;
            grpApiConfig.Controls.Add(btnApiProfileAuto);

            btnApiProfileManage = new System.Windows.Forms.Button
            {
                Text = Localize("Manage...", "管理..."),
                Location = new System.Drawing.Point(465, 92),
                Size = new System.Drawing.Size(60, 24)
            };
            btnApiProfileManage.Click += BtnApiProfileManage_Click;
            grpApiConfig.Controls.Add(btnApiProfileManage);

            // Three grey lines at 120, 140 and 160 start with placeholder text for the selection
            // source, the project context and the matched rule. They are fields so other members
            // can rewrite them.
            lblApiProfileSource = new System.Windows.Forms.Label
            {
                Text = Localize("Selection: Auto | Profile: N/A", "选择方式：Auto | Profile：N/A"),
                Location = new System.Drawing.Point(15, 120),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpApiConfig.Controls.Add(lblApiProfileSource);

            lblApiProfileContext = new System.Windows.Forms.Label
            {
                Text = Localize("Project Context: Project=N/A", "项目上下文：Project=N/A"),
                Location = new System.Drawing.Point(15, 140),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpApiConfig.Controls.Add(lblApiProfileContext);

            lblApiProfileRule = new System.Windows.Forms.Label
            {
                Text = Localize("Matched Rule: N/A", "匹配命中规则：N/A"),
                Location = new System.Drawing.Point(15, 160),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpApiConfig.Controls.Add(lblApiProfileRule);

            var lblApiKey = new System.Windows.Forms.Label
            {
                Text = Localize("Model API key:", "模型 API Key："),
                Location = new System.Drawing.Point(15, 188),
                Size = new System.Drawing.Size(80, 20)
            };
            grpApiConfig.Controls.Add(lblApiKey);

            // Because UseSystemPasswordChar is true, WinForms masks the key with the system
            // character. The PasswordChar set alongside it has no visible effect while that stays
            // true.
            txtApiKey = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(100, 186),
                Size = new System.Drawing.Size(430, 20),
                PasswordChar = '●',
                UseSystemPasswordChar = true
            };
            // The key, base URL, model name and timeout all report changes to
            // ApiConnectionControl_ValueChanged. The base URL and model defaults are assigned in
            // their initializers before the handler is attached, so they raise nothing at build
            // time. The key box starts empty.
            txtApiKey.TextChanged += ApiConnectionControl_ValueChanged;
            grpApiConfig.Controls.Add(txtApiKey);

            var lblBaseUrl = new System.Windows.Forms.Label
            {
                Text = "Base URL：",
                Location = new System.Drawing.Point(15, 218),
                Size = new System.Drawing.Size(80, 20)
            };
            grpApiConfig.Controls.Add(lblBaseUrl);

            txtBaseUrl = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(100, 216),
                Size = new System.Drawing.Size(430, 20),
                Text = "https://dashscope.aliyuncs.com/compatible-mode/v1"
            };
            txtBaseUrl.TextChanged += ApiConnectionControl_ValueChanged;
            grpApiConfig.Controls.Add(txtBaseUrl);

            var lblModelName = new System.Windows.Forms.Label
            {
                Text = Localize("Model name:", "模型名称："),
                Location = new System.Drawing.Point(15, 248),
                Size = new System.Drawing.Size(80, 20)
            };
            grpApiConfig.Controls.Add(lblModelName);

            txtModelName = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(100, 246),
                Size = new System.Drawing.Size(200, 20),
                Text = "qwen-plus"
            };
            txtModelName.TextChanged += ApiConnectionControl_ValueChanged;
            grpApiConfig.Controls.Add(txtModelName);

            var lblRequestTimeout = new System.Windows.Forms.Label
            {
                Text = Localize("Timeout (s):", "超时（秒）："),
                Location = new System.Drawing.Point(320, 248),
                Size = new System.Drawing.Size(80, 20)
            };
            grpApiConfig.Controls.Add(lblRequestTimeout);

            // The request timeout ranges from 10 to 600 seconds, with a default of 120 and a step
            // of 10. Its initial value is set before ValueChanged is wired.
            numRequestTimeout = new System.Windows.Forms.NumericUpDown
            {
                Location = new System.Drawing.Point(400, 246),
                Size = new System.Drawing.Size(80, 20),
                Minimum = 10,
                Maximum = 600,
                Value = 120,
                Increment = 10
            };
            numRequestTimeout.ValueChanged += ApiConnectionControl_ValueChanged;
            grpApiConfig.Controls.Add(numRequestTimeout);

            var lblApiHint = new System.Windows.Forms.Label
            {
                Text = "API setup: enter Key, Base URL and Model. Profile can auto-fill these values.",
                Location = new System.Drawing.Point(15, 278),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font("Microsoft YaHei", 8F)
            };
            grpApiConfig.Controls.Add(lblApiHint);

            // The health check button and its result label share one row at y 303. 303 plus 24 is
            // 327, inside the 340-pixel group.
            var btnApiHealthCheck = new System.Windows.Forms.Button
            {
                Text = Localize("Connection Health Check", "连接健康检查"),
                Location = new System.Drawing.Point(15, 303),
                Size = new System.Drawing.Size(110, 24)
            };
            btnApiHealthCheck.Click += BtnApiHealthCheck_Click;
            grpApiConfig.Controls.Add(btnApiHealthCheck);

            // This result label is kept only in a local variable. Its Name gives it a key under
            // which it can be found in grpApiConfig.Controls, for example with the string indexer
            // or Controls.Find.
            var lblApiHealthResult = new System.Windows.Forms.Label
            {
                Name = "lblApiHealthResult",
                Text = Localize("Check result: not executed.", "检查结果：未执行"),
                Location = new System.Drawing.Point(135, 306),
                Size = new System.Drawing.Size(390, 20),
                ForeColor = System.Drawing.Color.DimGray
            };
            grpApiConfig.Controls.Add(lblApiHealthResult);

            _scrollHost.Controls.Add(grpApiConfig);
            // The 340-pixel group plus the 10-pixel gap. y is not advanced after the origin group
            // that follows, because it is the last block placed.
            y += 350;

            // ========== Origin控制 ==========
            grpOriginControl = new System.Windows.Forms.GroupBox
            {
                Text = Localize("Origin Handling", "Origin 处理"),
                Location = new System.Drawing.Point(10, y),
                Size = new System.Drawing.Size(545, 100)
            };

            // Origin handling is off by default, and the custom origin box starts disabled to
            // match. ChkOverwriteOrigin_CheckedChanged is attached after the initial Checked value
            // is set, so it does not run while the page is built.
            chkOverwriteOrigin = new System.Windows.Forms.CheckBox
            {
                Text = Localize("Enable origin handling (clear or write custom origin)", "启用 Origin 处理（可清空或写入自定义来源）"),
                Location = new System.Drawing.Point(15, 20),
                Size = new System.Drawing.Size(360, 20),
                Checked = false
            };
            chkOverwriteOrigin.CheckedChanged += ChkOverwriteOrigin_CheckedChanged;
            grpOriginControl.Controls.Add(chkOverwriteOrigin);

            var lblCustomOrigin = new System.Windows.Forms.Label
            {
                Text = Localize("Custom origin:", "自定义来源："),
                Location = new System.Drawing.Point(15, 50),
                Size = new System.Drawing.Size(100, 20)
            };
            grpOriginControl.Controls.Add(lblCustomOrigin);

            txtCustomOriginName = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(115, 48),
                Size = new System.Drawing.Size(410, 20),
                Text = "",
                Enabled = false
            };
            grpOriginControl.Controls.Add(txtCustomOriginName);

            // The hint states the two outcomes: a blank custom origin clears TranslationOrigin,
            // and a filled one writes OriginSystem and custom origin metadata.
            lblOriginHint = new System.Windows.Forms.Label
            {
                Text = Localize("Leave blank to clear TranslationOrigin. When filled, OriginSystem and custom origin metadata will be written.",
                    "留空将清空 TranslationOrigin；填写后写入 OriginSystem 和自定义来源 metadata。"),
                Location = new System.Drawing.Point(15, 75),
                Size = new System.Drawing.Size(515, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font("Microsoft YaHei", 8F)
            };
            grpOriginControl.Controls.Add(lblOriginHint);

            _scrollHost.Controls.Add(grpOriginControl);

            // The positions computed from y are only a first arrangement for the groups passed to
            // ReflowSettingsModules. The description and the language group are not passed and
            // keep theirs.
            int settingsLayoutLeft = 10;
            // The layout starts where the first module sits. By the arithmetic above that is 128
            // in both modes: the QA workflow group in QA mode, the status scope group otherwise.
            int settingsLayoutTop = grpQaWorkflow != null ? grpQaWorkflow.Top : grpStatusFilter.Top;
            int settingsWidth = 545;
            // The module order here differs from creation order: style guide and origin come
            // before the prompts, and the API group comes before cost control. The array holds a
            // null in either mode, grpQaWorkflow in polish mode and the threshold slot in QA mode.
            // This keeps the unparented threshold group out of the QA layout.
            Control[] settingsModules = new Control[]
            {
                grpQaWorkflow,
                grpStatusFilter,
                engineIsQA ? null : grpMatchThreshold,
                grpPromptContext,
                grpStyleGuide,
                grpOriginControl,
                grpPrompts,
                grpApiConfig,
                grpCostControl,
                grpConfigTransfer
            };
            // Receives the left edge, the starting top, the 545-pixel width shared by every group,
            // and the ordered modules.
            ReflowSettingsModules(settingsLayoutLeft, settingsLayoutTop, settingsWidth, settingsModules);

            // Called once every group has been added to _scrollHost, so the complete set of
            // children is in place when it runs.
            EnableMouseWheelScrollForwarding(_scrollHost);
            // ResumeLayout(false) lifts the suspension without forcing an immediate layout pass.
            // The inner host is resumed before the root, the reverse of the order in which they
            // were suspended.
            _scrollHost.ResumeLayout(false);
            _control.ResumeLayout(false);
        }
    }
}
