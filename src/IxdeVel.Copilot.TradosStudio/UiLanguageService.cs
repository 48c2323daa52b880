/*
 * Gives the plugin's UI strings an English form whenever the configured language is not Chinese.
 * CurrentLanguage reads the setting from the saved config at most once every three seconds and
 * caches it under a lock, and IsChinese, T, Ui and ApplyControlLanguage all decide through that
 * cached value. English text comes from TranslateToEnglish. It first looks up the whole trimmed
 * string in a table of exact phrases and otherwise substitutes known Chinese fragments and
 * full-width punctuation piece by piece. ApplyControlLanguage walks a WinForms control tree and
 * rewrites control text, combo box items and their DisplayText or Name properties in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class UiLanguageService
    {
        /// <summary>
        /// Returns the cached language and reloads it from the saved config once more than three
        /// seconds have passed since the last reload or session override. Because _lastReloadUtc
        /// starts at DateTime.MinValue, the first read always loads. The lock keeps the check, the
        /// reload and the timestamp update together, so concurrent callers neither reload at the
        /// same time nor see a half-updated pair.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                lock (SyncRoot)
                {
                    var now = DateTime.UtcNow;
                    if ((now - _lastReloadUtc).TotalSeconds > 3d)
                    {
                        // Any exception from loading or normalizing falls back to "System" instead
                        // of reaching UI code, which calls this getter on every translation.
                        try
                        {
                            var cfg = SettingsManager.LoadConfig();
                            _cachedLanguage = UiLanguageCodes.Normalize(cfg?.UiLanguage);
                        }
                        catch
                        {
                            _cachedLanguage = "System";
                        }
                        // The stamp is also set after a failure, so a broken config is retried at
                        // most every three seconds instead of on every call.
                        _lastReloadUtc = DateTime.UtcNow;
                    }
                    return _cachedLanguage;
                }
            }
        }

        /// <summary>
        /// Overrides the cached language and restamps the reload time, so the value holds for about
        /// three seconds. After that, the next read of CurrentLanguage reloads from the saved
        /// config and replaces the override unless the config holds the same language.
        /// </summary>
        public static void SetCurrentLanguageForSession(string value)
        {
            lock (SyncRoot)
            {
                _cachedLanguage = UiLanguageCodes.Normalize(value);
                _lastReloadUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Each read goes through CurrentLanguage, so it takes the lock and may trigger a config
        /// reload.
        /// </summary>
        public static bool IsChinese => UiLanguageCodes.IsChinese(CurrentLanguage);

        /// <summary>
        /// Picks the string for the current language, falls back to the other one when it is null,
        /// and then falls back to an empty string. Example: in English mode T(null, "保存") returns
        /// "保存", and T(null, null) returns "".
        /// </summary>
        public static string T(string english, string chinese)
        {
            return IsChinese ? (chinese ?? english ?? string.Empty) : (english ?? chinese ?? string.Empty);
        }

        /// <summary>
        /// Unlike T, takes only the Chinese text. In Chinese mode it comes back unchanged, with
        /// null turned into an empty string; otherwise it goes through TranslateToEnglish.
        /// </summary>
        public static string Ui(string text)
        {
            return IsChinese ? (text ?? string.Empty) : TranslateToEnglish(text);
        }

        /// <summary>
        /// Rewrites texts in place and does nothing in Chinese mode, so the change is one-way: a
        /// tree already turned to English is not restored if the language later switches to
        /// Chinese. Call it after the controls and combo items are filled, because items added
        /// later are not touched.
        /// </summary>
        public static void ApplyControlLanguage(Control root)
        {
            if (root == null || IsChinese)
            {
                return;
            }

            ApplyControlTextRecursive(root);
        }

        public static string TranslateToEnglish(string text)
        {
            // Null and whitespace-only input comes back as is, with null turned into an empty
            // string.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? string.Empty;
            }

            // The lookup uses the trimmed text, and Replace swaps only that core, so leading and
            // trailing whitespace survive: "  保存 " becomes "  Save ". This path returns before the
            // fragment pass and the space collapse.
            var candidate = text.Trim();
            if (ExactChineseToEnglish.TryGetValue(candidate, out var exact))
            {
                return text.Replace(candidate, exact);
            }

            // Fragments are applied in array order, each to the output of the previous one.
            // Example: "版本：" first becomes "版本: " through the colon rule and then "Version: "
            // through the version rule. Parts with no listed fragment stay in Chinese.
            var translated = text;
            foreach (var pair in FragmentReplacements)
            {
                translated = translated.Replace(pair.Key, pair.Value);
            }

            // The punctuation rules add a space after colons, commas and semicolons, which can
            // double an existing space. This loop halves runs of spaces until no pair remains, and
            // it also collapses runs already in the input. Example: "模型：  " becomes "Model:   "
            // and then "Model: ".
            while (translated.Contains("  "))
            {
                translated = translated.Replace("  ", " ");
            }
            return translated;
        }

        /// <summary>
        /// Depth-first walk: a control's own text is translated before its children, and blank text
        /// is skipped so empty controls keep their value.
        /// </summary>
        private static void ApplyControlTextRecursive(Control control)
        {
            if (!string.IsNullOrWhiteSpace(control.Text))
            {
                control.Text = TranslateToEnglish(control.Text);
            }

            // String items are replaced inside the Items collection. Other objects stay in the
            // list, and only their DisplayText and Name string properties, where present, are
            // rewritten.
            if (control is ComboBox combo)
            {
                for (var i = 0; i < combo.Items.Count; i++)
                {
                    var item = combo.Items[i];
                    if (item is string s)
                    {
                        combo.Items[i] = TranslateToEnglish(s);
                        continue;
                    }

                    TryTranslateNamedProperty(item, "DisplayText");
                    TryTranslateNamedProperty(item, "Name");
                }
            }

            foreach (Control child in control.Controls)
            {
                ApplyControlTextRecursive(child);
            }
        }

        /// <summary>
        /// Rewrites one public instance string property through reflection. It silently skips a
        /// property that is missing, is not of type string, or lacks a getter or setter, and it
        /// also skips blank values.
        /// </summary>
        private static void TryTranslateNamedProperty(object item, string propertyName)
        {
            if (item == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            var prop = item.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || prop.PropertyType != typeof(string) || !prop.CanRead || !prop.CanWrite)
            {
                return;
            }

            var value = prop.GetValue(item) as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var translated = TranslateToEnglish(value);
            // The setter runs only when the translation changed the value, so items with no
            // Chinese match are left untouched.
            if (!string.Equals(value, translated, StringComparison.Ordinal))
            {
                prop.SetValue(item, translated);
            }
        }

        /// <summary>
        /// Guards both _lastReloadUtc and _cachedLanguage, which must change together.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// MinValue makes the first read of CurrentLanguage load from the config.
        /// </summary>
        private static DateTime _lastReloadUtc = DateTime.MinValue;
        /// <summary>
        /// Value returned before a successful load and after any load failure.
        /// </summary>
        private static string _cachedLanguage = "System";

        /// <summary>
        /// Whole-string translations keyed by the exact trimmed text with ordinal comparison. Keys
        /// that differ only in a full-width versus ASCII colon, or in a trailing space, therefore
        /// need separate entries. The collection initializer calls Add, so a duplicated key would
        /// throw when the class is first used and break every method here.
        /// </summary>
        private static readonly Dictionary<string, string> ExactChineseToEnglish = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"提示","Notice"},{"错误","Error"},{"完成","Done"},{"成功","Success"},{"验证失败","Validation Failed"},
            {"确认删除","Confirm Deletion"},{"保存","Save"},{"取消","Cancel"},{"关闭","Close"},{"删除","Delete"},
            {"新增","Add"},{"编辑","Edit"},{"导入...","Import..."},{"导出...","Export..."},{"管理...","Manage..."},
            {"确定","OK"},{"复制全部","Copy All"},{"请先选择一个 Profile。","Please select a profile first."},
            {"未找到对应 Profile，请刷新后重试。","Profile not found. Refresh and try again."},{"导出成功。","Export succeeded."},
            {"全局配置已导出。","Global config exported."},{"导入文件格式不正确。","Invalid import file format."},
            {"请至少勾选一个模块。","Select at least one module."},{"路径无效，无法打开。","Invalid path. Unable to open."},
            {"Name 不能为空。","Name is required."},{"ClientId 已存在，请使用其他值。","ClientId already exists. Use another value."},
            {"ProfileId 已存在，请使用其他值。","ProfileId already exists. Use another value."},
            {"Name、BaseUrl、Model 为必填项。","Name, BaseUrl, and Model are required."},{"模糊匹配下限必须在 0-100 之间！","Fuzzy lower bound must be in 0-100."},
            {"请至少勾选一个要处理的句段确认状态。","Select at least one segment confirmation status to process."},
            {"检查结果：","Check result:"},{"检查结果：未执行","Check result: not executed."},
            {"检查结果：检查中...","Check result: running..."},{"检查结果：Base URL 格式无效","Check result: invalid Base URL format."},
            {"授权与 API 配置","Plugin Access & AI Model API"},{"授权模式：","Plugin access:"},{"授权码：","Plugin license key:"},
            {"平台:","Provider:"},{"模型名称:","Model name:"},{"模型名称：","Model name:"},{"一、基础 API 设置","1) API Basics"},
            {"二、高级功能开关","2) Feature Switches"},{"三、自定义提示词 (Prompt)","3) Custom Prompts"},
            {"四、自动修订痕迹","4) Auto Tracked Changes"},{"五、QA 自定义提示词","5) QA Custom Prompt"},
            {"一、检查模式","1) Check Modes"},{"二、误报管理","2) False-Positive Controls"},{"三、Token 与批量","3) Token & Batch"},
            {"QA 工作流：","QA workflow:"},{"AI QA 工作流","AI QA Workflow"},{"AI QA 规则/模板...","AI QA Rules/Templates..."},
            {"首次配置向导...","First-Run Guide..."},{"快速帮助","Quick Help"},{"控制中心","Control Center"},
            {"当前版本: ","Current version: "},{"当前版本:","Current version:"},
            {"句段状态处理范围","Segment status scope"},{"句段处理与匹配阈值","Segment scope and match threshold"},
            {"模糊匹配下限阈值","Fuzzy lower bound threshold"},
            {"成本控制","Cost control"},{"成本与预算（Token追踪/单价/预算）","Cost and budget (token tracking/pricing/budget)"},
            {"启用 Token 追踪（记录消耗到本地 CSV）","Enable token tracking (write usage to local CSV)"},{"Token 预算上限（tokens，0=无限制）：","Token budget (tokens, 0 = unlimited):"},
            {"Input Token 单价（$/百万）：","Input token price ($/M):"},{"Cache 命中 Input 单价（$/百万）：","Input cache-hit price ($/M):"},
            {"Output Token 单价（$/百万）：","Output token price ($/M):"},{"客户风格指南","Style Guide"},{"客户风格指南管理","Style Guide Manager"},
            {"API Profile 管理","API Profile Manager"},{"Origin 处理","Origin handling"},{"Origin 处理 / 自定义来源","Origin handling / custom origin"},
            {"全局配置导入/导出","Global config import/export"},{"导入全局配置...","Import global config..."},{"导出全局配置...","Export global config..."},
            {"报告保留天数：","Report retention days:"},{"报告文件上限：","Max report files:"},
            {"模糊匹配下限（低于此值按 No Match 处理）：","Fuzzy lower bound (below this value treated as No Match):"},
            {"连接健康检查","Connection Health Check"},{"提示：自有模型 API 支持 OpenAI-compatible API；修改 Key/BaseUrl/Model/超时会覆盖 Profile 默认值。","Tip: user-provided model API settings support OpenAI-compatible APIs. Editing Key/BaseUrl/Model/Timeout overrides profile defaults."},
            {"AI QA 设置","AI QA Settings"},
            {"纯 AI QA：AI 自主判断语言质量，Critical 可写修订","Pure AI QA: AI evaluates quality directly; Critical issues can write tracked changes."},
            {"F8 规则 QA：规则/拼写/Trados/Xbench 风格问题 + AI 复核","F8 Rule QA: rule/spelling/Trados/Xbench style checks + AI review."},
            {"All in One：规则问题保留，再叠加 AI 复核和语义 QA","All in One: keep rule findings, then layer AI review and semantic QA."},
            {"原则：AI 只能补充分级、解释和建议；规则/F8 报错不会因为 AI 判断为误报而被删除。","Principle: AI only adds severity/explanations/suggestions; rule/F8 findings are never deleted by AI false-positive judgement."},
            {"启用本地规则 QA（本机执行，不调用模型；检查数字、标签、空译文、长度、标点、日期、术语策略等）","Enable local rule QA (runs locally without model calls: numbers/tags/empty target/length/punctuation/date/terminology policy)."},
            {"适合先做快速硬规则筛查；即使关闭 AI 语义 QA，这一项也可以单独运行。","Good for fast hard-rule screening; can run independently even when AI semantic QA is disabled."},
            {"启用 AI 语义 QA（调用模型，按批发送句段并返回结构化问题）","Enable AI semantic QA (batch segment requests, structured findings)."},
            {"用于发现语义误译、遗漏、术语不当、自然度问题等纯规则难以覆盖的问题。","Used to find semantic mistranslation/omissions/terminology misuse/naturalness issues beyond pure rule checks."},
            {"AI 复核规则问题（只追加 valid / needsHumanReview / likelyFalsePositive，不删除规则报错）","AI review for rule findings (only add valid/needsHumanReview/likelyFalsePositive; never delete rule findings)."},
            {"优先使用 Trados 原生验证处理重叠项（关闭后，下面这些灰色项目会改由插件本地规则 QA 再查一遍）","Prefer Trados native verification for overlap checks (if off, gray items below are rechecked by plugin rules)."},
            {"勾选后，插件会让位给 Trados 自带 QA Checker / Tag Verifier / Term Verifier / 拼写检查，不重复报告数字、标签、占位符、空白、长度、标点、日期和术语库基础命中。","When enabled, plugin defers to Trados QA Checker/Tag Verifier/Term Verifier/Spell Check and avoids duplicate findings for numbers/tags/placeholders/whitespace/length/punctuation/date/basic term hits."},
            {"LLM Prompt 中附加当前句段术语命中","Append current segment term hits in LLM prompt"},
            {"项目模板：","Project template:"},{"应用模板","Apply Template"},{"插件规则 QA 细项（灰色表示当前交给 Trados 原生验证）","Plugin rule QA items (gray means currently handled by Trados native verification)"},
            {"查看示例/说明","View Examples"},{"占位符 / URL / 邮箱 / 路径一致性","Placeholder / URL / email / path consistency"},
            {"空白、连续空格、重复词检查","Whitespace / repeated space / repeated word checks"},{"译文长度异常检查","Target length anomaly check"},
            {"文件内同源异译 / 同译异源一致性检查","In-file consistency checks (same source/different target, same target/different source)"},
            {"标点配对和句末标点检查","Punctuation pairing and end punctuation check"},{"日期 / 时间一致性检查","Date/time consistency check"},
            {"CamelCase / ALLUPPERCASE 一致性检查（可能误报，默认关闭）","CamelCase / ALLUPPERCASE consistency check (may trigger false positives, off by default)"},
            {"项目术语策略检查（必用/禁用/允许变体）","Project terminology policy check (required/forbidden/allowed variants)"},
            {"长度下限%：","Min length %:"},{"长度上限%：","Max length %:"},{"忽略源文少于字符：","Ignore when source shorter than chars:"},
            {"禁用字符（无需分隔）：","Forbidden characters (no separator needed):"},{"禁用词/格式（每行一个）：","Forbidden terms/formats (one per line):"},
            {"必用术语（每行 source=>target1/target2）：","Required terms (one per line source=>target1/target2):"},
            {"禁用术语（每行 source=>bad1/bad2，或直接写禁用目标词）：","Forbidden terms (one per line source=>bad1/bad2, or direct forbidden target term):"},
            {"字符串排除（每行一个，用于空译/源译相同）：","String exclusions (one per line; for empty/same-as-source cases):"},
            {"Regex Checklist：sourceRegex 或 sourceRegex=>targetRegex（每行一个）","Regex checklist: sourceRegex or sourceRegex=>targetRegex (one per line)"},
            {"忽略问题类型（每行一个，如 Punctuation、Minor:Style、Rule:Terminology）：","Suppressed issue types (one per line, e.g. Punctuation/Minor:Style/Rule:Terminology):"},
            {"忽略句段 ID（每行一个，或 FileName:SegmentId）：","Suppressed segment IDs (one per line, or FileName:SegmentId):"},
            {"误报正则（每行一个，匹配问题类型/源文/译文/证据/说明）：","False-positive regex (one per line, matches issue type/source/target/evidence/details):"},
            {"每批句段数：","Segments per batch:"},{"并发请求：","Parallel requests:"},{"单句最大字符：","Max characters per segment:"},
            {"提示：常规文档建议每批 6-10 句、并发 2-4；并发只用于 API 文本请求，不并发写 Trados 文件。","Tip: for common documents use 6-10 segments per batch, parallel 2-4. Parallelism applies to API text requests only, not Trados file writes."},
            {"规则复核每批问题数：","Rule-review issues per batch:"},{"启用安全自动修订（只对模型标记 canAutoApply 且通过阈值的问题生效）","Enable safe auto tracked changes (only when model marks canAutoApply and threshold passes)."},
            {"最低置信度：","Minimum confidence:"},{"允许等级：","Allowed severities:"},
            {"策略：写入的是修订建议，仍需人工接受/拒绝；交付前建议优先 Critical/Major。","Policy: writes tracked suggestions, still requires human accept/reject; prefer Critical/Major before delivery."},
            {"LLM评估表述语言：","LLM assessment language:"},{"中文","Chinese"},{"英文","English"},{"自定义","Custom"},
            {"自定义示例：简体中文，医学审校口吻，结论先行。","Custom example: Simplified Chinese, medical review tone, conclusion first."},
            {"保存 QA 报告","Save QA reports"},
            {"HTML 交互报告（推荐，含筛选、搜索、复核勾选本机保存）","HTML interactive report (recommended; filter/search/review-check, saved locally)"},
            {"CSV 数据表（给 Excel / 外部脚本；不适合人工阅读）","CSV data table (for Excel/external scripts; not ideal for manual reading)"},
            {"JSON 机器可读报告（调试、自动化、以后做反馈学习用）","JSON machine-readable report (debug/automation/future feedback learning)"},
            {"XLSX Excel 报告（可选，含红字定位，但版式不如 HTML）","XLSX Excel report (optional; with red-mark highlights, but less readable than HTML)"},
            {"超出自动删除旧报告","Auto-delete old reports when exceeded"},
            {"同步问题到 Trados 原生消息窗口（Verify/Messages）","Sync findings to Trados native message window (Verify/Messages)"}
        };

        /// <summary>
        /// Kept in an array so the replacement order is fixed. The punctuation entries run first,
        /// turning full-width marks into ASCII ones and adding a trailing space after a colon,
        /// comma or semicolon. Each entry replaces every occurrence of its key in the text.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] FragmentReplacements = new[]
        {
            new KeyValuePair<string, string>("：", ": "),
            new KeyValuePair<string, string>("（", "("),
            new KeyValuePair<string, string>("）", ")"),
            new KeyValuePair<string, string>("，", ", "),
            new KeyValuePair<string, string>("。", "."),
            new KeyValuePair<string, string>("；", "; "),
            new KeyValuePair<string, string>("“", "\""),
            new KeyValuePair<string, string>("”", "\""),
            new KeyValuePair<string, string>("启用", "Enable"),
            new KeyValuePair<string, string>("禁用", "Disable"),
            new KeyValuePair<string, string>("设置", "Settings"),
            new KeyValuePair<string, string>("提示词", "Prompt"),
            new KeyValuePair<string, string>("批任务", "Batch Task"),
            new KeyValuePair<string, string>("语义", "Semantic"),
            new KeyValuePair<string, string>("报告", "Report"),
            new KeyValuePair<string, string>("导入", "Import"),
            new KeyValuePair<string, string>("导出", "Export"),
            new KeyValuePair<string, string>("术语", "Terminology"),
            new KeyValuePair<string, string>("上下文", "Context"),
            new KeyValuePair<string, string>("检查", "Check"),
            new KeyValuePair<string, string>("规则", "Rules"),
            new KeyValuePair<string, string>("保存", "Save"),
            new KeyValuePair<string, string>("删除", "Delete"),
            new KeyValuePair<string, string>("关闭", "Close"),
            new KeyValuePair<string, string>("取消", "Cancel"),
            new KeyValuePair<string, string>("成功", "Success"),
            new KeyValuePair<string, string>("失败", "Failed"),
            new KeyValuePair<string, string>("错误", "Error"),
            new KeyValuePair<string, string>("版本", "Version"),
            new KeyValuePair<string, string>("语言", "Language"),
            new KeyValuePair<string, string>("模型", "Model"),
            new KeyValuePair<string, string>("平台", "Provider"),
            new KeyValuePair<string, string>("授权", "License"),
            new KeyValuePair<string, string>("匹配命中规则", "Matched Rule"),
            new KeyValuePair<string, string>("项目上下文", "Project Context"),
            new KeyValuePair<string, string>("选择方式", "Selection"),
            new KeyValuePair<string, string>("手动覆盖", "Manual Override"),
            new KeyValuePair<string, string>("未识别", "Not detected")
        };
    }
}
