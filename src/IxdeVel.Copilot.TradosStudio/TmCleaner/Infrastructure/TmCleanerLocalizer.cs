/*
 * Supplies the TM Cleaner interface with text in one of two cultures, zh-CN or en-US, which the
 * constructor picks once. Keyed strings come from a per-culture JSON file when one with entries
 * can be found on disk, otherwise from a small built-in dictionary. Get falls back to en-US and
 * then to the key name. Free text is matched against one bilingual table, either as a whole string
 * (TranslateKnownText) or fragment by fragment (TranslateKnownFragments), and in English output
 * any ideographs still left over are stripped. Both fields are set only in the constructor and are
 * read-only afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Both fields are assigned only in the constructor. Every public method reads them, or the
    /// static table, and changes nothing.
    /// </summary>
    public sealed class TmCleanerLocalizer
    {
        /// <summary>
        /// After NormalizeCulture this is either "zh-CN" or "en-US". Both translation methods
        /// compare it with "zh-CN" to choose the output language, so any value other than zh-CN
        /// means English.
        /// </summary>
        private readonly string _cultureName;
        /// <summary>
        /// Maps enum member names to display text for _cultureName and is loaded once. Get never
        /// adds to it, so a key that misses here costs a fresh en-US load on every later call for
        /// that key.
        /// </summary>
        private readonly Dictionary<string, string> _resources;

        /// <summary>
        /// Normalization must run before loading because the resource file name is built from the
        /// normalized name. For example, "zh-TW" becomes "zh-CN" and so loads tmcleaner.zh-CN.json.
        /// A null, empty or whitespace name takes the current UI culture instead.
        /// </summary>
        public TmCleanerLocalizer(string cultureName)
        {
            _cultureName = NormalizeCulture(cultureName);
            _resources = LoadResources(_cultureName);
        }

        /// <summary>
        /// Lookup order is this culture's dictionary, then a freshly loaded en-US dictionary, then
        /// the enum name itself. When neither dictionary has the entry, the caller still gets
        /// readable text. A value that exists but is blank or whitespace in the first dictionary
        /// counts as missing.
        /// </summary>
        public string Get(TmCleanerTextKey key)
        {
            // The enum member name is the dictionary key. Renaming a TmCleanerTextKey member
            // therefore changes which JSON entry and which built-in fallback entry it matches.
            var name = key.ToString();
            if (_resources.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
            LogMissingKey(name, _cultureName);
            // LoadResources reads and parses the en-US file again on every miss. Example: key
            // HealthReport missing from the zh-CN file gets the en-US file's entry. If no en-US
            // file with entries exists, it gets "Health Report" from the built-in table. If the
            // en-US file has entries but not this one, it gets the literal "HealthReport".
            return LoadResources("en-US").TryGetValue(name, out value) ? value : name;
        }

        /// <summary>
        /// Matches the whole string, ignoring case, against either side of each pair and returns
        /// that pair's text in the current culture. It therefore converts in both directions: in
        /// zh-CN, "save to tm" yields 保存到TM. Null is treated as an empty string. No partial
        /// matching happens here.
        /// </summary>
        public string TranslateKnownText(string text)
        {
            var source = text ?? string.Empty;
            // Pairs are walked in table order and the first hit returns. When the same text
            // appears in two entries, the earlier one decides. Example: "Rule Precheck" first
            // matches the English side of the 规则预筛 entry, so a zh-CN localizer returns 规则预筛 for
            // it.
            foreach (var pair in TextPairs())
            {
                // Whitespace is not trimmed. "源文 " with a trailing space matches only the entry
                // that also carries that space, and "源文" matches only the bare one.
                if (string.Equals(source, pair.ZhCn, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(source, pair.EnUs, StringComparison.OrdinalIgnoreCase))
                {
                    // Any culture other than zh-CN receives the English side. Because _cultureName
                    // is normalized, that means en-US.
                    return string.Equals(_cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase) ? pair.ZhCn : pair.EnUs;
                }
            }
            // Unmatched text passes through untouched, including Chinese text given to an en-US
            // localizer. Callers that need partial translation of composed messages use
            // TranslateKnownFragments.
            return source;
        }

        /// <summary>
        /// Turns Chinese messages, built from table fragments plus runtime values, into English. It
        /// works only from Chinese to English. For a zh-CN localizer, or for empty or null input,
        /// the text comes back as is, because the fragments are already Chinese.
        /// </summary>
        public string TranslateKnownFragments(string text)
        {
            var source = text ?? string.Empty;
            if (string.Equals(_cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase) || source.Length == 0)
                return source;

            // A whole-string match is tried first, so an exact table entry wins over piecewise
            // replacement. In en-US this also returns English inputs in the table's casing: "save
            // to tm" comes back as "Save to TM".
            var direct = TranslateKnownText(source);
            // The ordinal comparison means a case-only change counts as a hit. A recased English
            // string therefore returns here and never reaches the fragment pass.
            if (!string.Equals(direct, source, StringComparison.Ordinal))
                return direct;

            var result = source;
            // Longest Chinese keys go first, so a phrase is replaced before any shorter key inside
            // it. Example: in 规则预筛当前范围, replacing 规则预筛 first would leave "Rule Precheck当前范围" and
            // miss the "Rule Precheck Current Scope" entry. Empty keys are filtered out because
            // string.Replace throws on an empty old value.
            foreach (var pair in TextPairs().Where(x => !string.IsNullOrEmpty(x.ZhCn)).OrderByDescending(x => x.ZhCn.Length))
                result = result.Replace(pair.ZhCn, pair.EnUs);

            // Full-width punctuation left between translated pieces and runtime values is mapped
            // to ASCII. A space is added after separators and before an opening parenthesis.
            // Example: 问题，共 3 becomes "Findings, total 3" once the table pass has turned 问题 into
            // "Findings" and ，共 into ", total ".
            result = result
                .Replace("：", ": ")
                .Replace("，", ", ")
                .Replace("。", ".")
                .Replace("；", "; ")
                .Replace("（", " (")
                .Replace("）", ")")
                .Replace("“", "\"")
                .Replace("”", "\"")
                .Replace("、", ", ")
                .Replace("。", ".");
            // Any CJK ideograph still present means part of the message had no table entry. Rather
            // than return mixed-script text, the leftover ideographs are removed and the
            // translated and non-Han parts are kept.
            return ContainsHan(result) ? RemoveHanFallback(result) : result;
        }

        /// <summary>
        /// This single bilingual table serves both translation methods. The iterator builds it
        /// afresh on each call, so nothing is cached and the fragment pass sorts it every time.
        /// Entries are either whole labels and sentences, or fragments that TranslateKnownFragments
        /// replaces inside longer messages. Fragments often carry leading or trailing spaces or
        /// punctuation.
        /// </summary>
        public static IEnumerable<TmCleanerTextPair> TextPairs()
        {
            // Scan and review labels. Several differ only by a scope suffix, as with the three
            // 规则预筛 entries below. Longest-first ordering keeps each whole label from being split
            // by its shorter prefix.
            yield return new TmCleanerTextPair("AI审校当前范围", "AI Review Current Scope");
            yield return new TmCleanerTextPair("AI整库审校", "AI Full-TM Review");
            yield return new TmCleanerTextPair("规则预筛", "Rule Precheck");
            yield return new TmCleanerTextPair("规则预筛当前范围", "Rule Precheck Current Scope");
            yield return new TmCleanerTextPair("规则预筛整库", "Rule Precheck Full TM");
            yield return new TmCleanerTextPair("问题处理", "Resolve Findings");
            yield return new TmCleanerTextPair("待处理问题", "Findings to Resolve");
            yield return new TmCleanerTextPair("处理状态", "Review Status");
            yield return new TmCleanerTextPair("全部状态", "All Statuses");
            yield return new TmCleanerTextPair("待人工处理", "Needs Human Review");
            yield return new TmCleanerTextPair("规则结果复核中", "Rule Review In Progress");
            yield return new TmCleanerTextPair("规则复核中", "Rule Review In Progress");
            // Bracketed tags are their own entries. The bare 规则复核中 occurs inside this key, and the
            // bracketed key is longer, so it is replaced first. Example: [规则复核中] becomes "[Rule
            // Review]" rather than "[Rule Review In Progress]".
            yield return new TmCleanerTextPair("[规则复核中]", "[Rule Review]");
            yield return new TmCleanerTextPair("AI已确认错误", "AI Confirmed Issues");
            yield return new TmCleanerTextPair("[AI已确认]", "[AI Confirmed]");
            yield return new TmCleanerTextPair("规则待复核", "Rule Findings Pending AI Review");
            yield return new TmCleanerTextPair("AI直接审校结果", "Direct AI Review Findings");
            yield return new TmCleanerTextPair("AI复核规则结果", "AI Review Rule Findings");
            // Identity pairs let TranslateKnownText recognise English labels and return them in
            // the table's casing. When the same English also appears on the English side of an
            // earlier entry, that earlier entry answers first.
            yield return new TmCleanerTextPair("AI Rule Review", "AI Rule Review");
            yield return new TmCleanerTextPair("Rule Precheck", "Rule Precheck");
            yield return new TmCleanerTextPair("审校当前范围", "Review Current Scope");
            yield return new TmCleanerTextPair("审校整库", "Review Full TM");
            // Keys can mix ASCII words such as LLM with Chinese. Matching is ordinal, so "llm" in
            // lower case would not match here in the fragment pass.
            yield return new TmCleanerTextPair("暂停LLM检查", "Pause LLM");
            yield return new TmCleanerTextPair("恢复LLM检查", "Resume LLM");
            yield return new TmCleanerTextPair("取消任务", "Cancel Task");
            yield return new TmCleanerTextPair("加入删除", "Queue Delete");
            yield return new TmCleanerTextPair("本地复查保存清单", "Local Recheck Pending");
            yield return new TmCleanerTextPair("LLM复查保存清单", "LLM Recheck Pending");
            yield return new TmCleanerTextPair("本地QA当前范围", "Local QA Current Scope");
            yield return new TmCleanerTextPair("本地QA整库", "Local QA Full TM");
            // Mixed-language keys keep their English word and the separating space. The space is
            // part of the match, so 导入历史Findings written without it would not hit this entry.
            yield return new TmCleanerTextPair("导入历史 Findings", "Import Historical Findings");
            yield return new TmCleanerTextPair("定位 TU", "Locate TU");
            yield return new TmCleanerTextPair("恢复TM常规页", "Restore TM Page");
            yield return new TmCleanerTextPair("采用建议", "Apply Suggestion");
            yield return new TmCleanerTextPair("拒绝全部修改", "Reject All Diffs");
            yield return new TmCleanerTextPair("采用全部修改", "Accept All Diffs");
            // Two Chinese wordings map to the same English label. In zh-CN, TranslateKnownText on
            // "Reject All Diffs" returns the first entry with that English, 拒绝全部修改, because the
            // loop stops at the first match.
            yield return new TmCleanerTextPair("拒绝全部差异", "Reject All Diffs");
            yield return new TmCleanerTextPair("采用全部差异", "Accept All Diffs");
            yield return new TmCleanerTextPair("忽略误报", "Ignore False Positive");
            // Keys that contain the English word TM with spaces around it match only with that
            // exact spacing. The "(支持多选)" variant further down is longer and is replaced before
            // this one.
            yield return new TmCleanerTextPair("已在 TM 原生界面处理", "Handled in Native TM UI");
            yield return new TmCleanerTextPair("撤回修改", "Withdraw Change");
            yield return new TmCleanerTextPair("导出 QA 审查报告", "Export QA Report");
            yield return new TmCleanerTextPair("导出修订记录", "Export Revision History");
            yield return new TmCleanerTextPair("导出 Revision History", "Export Revision History");
            // This Chinese text appears again further down with different English. First-match
            // order and stable sorting make this earlier entry's English the one both methods
            // return.
            yield return new TmCleanerTextPair("导出误报学习库", "Export Learning Store");
            yield return new TmCleanerTextPair("刷新学习库", "Refresh Learning Store");
            yield return new TmCleanerTextPair("加入学习库", "Add to Learning Store");
            yield return new TmCleanerTextPair("删除学习记录", "Delete Learning Record");
            yield return new TmCleanerTextPair("导入学习库", "Import Learning Store");
            yield return new TmCleanerTextPair("导出学习库", "Export Learning Store");
            yield return new TmCleanerTextPair("保存到TM", "Save to TM");
            yield return new TmCleanerTextPair("清空保存清单", "Clear Pending List");
            yield return new TmCleanerTextPair("清空问题", "Clear Findings");
            yield return new TmCleanerTextPair("清空 Findings", "Clear Findings");
            // An identical copy of this entry, with the same English, appears lower in the table.
            // Because this one comes first, it is the entry both methods apply.
            yield return new TmCleanerTextPair("字体大小", "Font Size");
            yield return new TmCleanerTextPair("保存清单", "Pending List");
            yield return new TmCleanerTextPair("待写回清单", "Pending Writeback List");
            yield return new TmCleanerTextPair("保存记录", "Save History");
            yield return new TmCleanerTextPair("修订记录", "Revision History");
            yield return new TmCleanerTextPair("分类", "Category");
            yield return new TmCleanerTextPair("严重级别", "Severity");
            yield return new TmCleanerTextPair("排序", "Sort");
            yield return new TmCleanerTextPair("问题列表", "Findings");
            // A two-character key that also occurs inside longer keys such as 问题列表, 问题处理 and
            // 待处理问题. Those are replaced first, so only the 问题 left outside them becomes
            // "Findings". Example: 问题处理 gives "Resolve Findings", not "Findings处理".
            yield return new TmCleanerTextPair("问题", "Findings");
            yield return new TmCleanerTextPair("原因和建议", "Reason and Suggestion");
            yield return new TmCleanerTextPair("译文和建议对比", "Target vs Suggestion");
            yield return new TmCleanerTextPair("学习记录详情", "Learning Record Detail");
            yield return new TmCleanerTextPair("详情", "Details");
            yield return new TmCleanerTextPair("审校", "Review");
            yield return new TmCleanerTextPair("学习库", "Learning Store");
            // 误报学习库 contains 学习库 and is longer, so it is replaced first and becomes "False
            // Positive Store". Replacing the shorter key first would leave 误报 in front of
            // "Learning Store", and the Han fallback would then strip it.
            yield return new TmCleanerTextPair("误报学习库", "False Positive Store");
            yield return new TmCleanerTextPair("风格/术语", "Style/Terms");
            yield return new TmCleanerTextPair("设置", "Settings");
            yield return new TmCleanerTextPair("日志", "Log");
            yield return new TmCleanerTextPair("UI 语言", "UI Language");
            // English-only labels listed as identity pairs come back unchanged from
            // TranslateKnownText in both cultures, because both sides hold the same text.
            yield return new TmCleanerTextPair("Write User ID", "Write User ID");
            yield return new TmCleanerTextPair("Timeout (sec)", "Timeout (sec)");
            yield return new TmCleanerTextPair("Retries", "Retries");
            // Two Chinese wordings of the batch-size label, one keeping the English "Full TM",
            // give the same English. The second wording is listed again later with the same
            // translation.
            yield return new TmCleanerTextPair("Full TM 每批条数", "Full TM Batch Size");
            yield return new TmCleanerTextPair("整库每批条数", "Full TM Batch Size");
            yield return new TmCleanerTextPair("LLM 并发请求数", "LLM Parallel Requests");
            yield return new TmCleanerTextPair("Reason 语言", "Reason Language");
            yield return new TmCleanerTextPair("缓存目录", "Storage Folder");
            yield return new TmCleanerTextPair("选择目录", "Browse");
            yield return new TmCleanerTextPair("保存设置", "Save Settings");
            yield return new TmCleanerTextPair("重新读取", "Reload");
            yield return new TmCleanerTextPair("测试 LLM 连通", "Test LLM");
            yield return new TmCleanerTextPair("刷新", "Refresh");
            yield return new TmCleanerTextPair("新增风格指南", "Add Style Guide");
            yield return new TmCleanerTextPair("编辑风格指南", "Edit Style Guide");
            yield return new TmCleanerTextPair("启用/停用风格指南", "Enable/Disable Style");
            yield return new TmCleanerTextPair("删除风格指南", "Delete Style Guide");
            yield return new TmCleanerTextPair("新增术语", "Add Term");
            yield return new TmCleanerTextPair("编辑术语", "Edit Term");
            yield return new TmCleanerTextPair("启用/停用术语", "Enable/Disable Term");
            yield return new TmCleanerTextPair("删除术语", "Delete Term");
            yield return new TmCleanerTextPair("增量导入", "Incremental Import");
            yield return new TmCleanerTextPair("导出", "Export");
            // Single-word labels such as 启用 also appear inside longer keys like 启用/停用术语 and 启用: .
            // The longer keys are replaced first, so these short entries only translate text that
            // none of the longer keys covered.
            yield return new TmCleanerTextPair("启用", "Enabled");
            yield return new TmCleanerTextPair("名称", "Name");
            yield return new TmCleanerTextPair("语言区域", "Locale");
            yield return new TmCleanerTextPair("领域", "Domain");
            yield return new TmCleanerTextPair("更新时间", "Updated");
            yield return new TmCleanerTextPair("内容", "Content");
            yield return new TmCleanerTextPair("源语术语", "Source Term");
            yield return new TmCleanerTextPair("必用译法", "Required Target");
            yield return new TmCleanerTextPair("禁用译法", "Forbidden Target");
            yield return new TmCleanerTextPair("备注", "Note");
            yield return new TmCleanerTextPair("创建时间", "Created");
            yield return new TmCleanerTextPair("TM来源", "TM Source");
            yield return new TmCleanerTextPair("规则", "Rule");
            yield return new TmCleanerTextPair("源文", "Source");
            yield return new TmCleanerTextPair("译文", "Target");
            yield return new TmCleanerTextPair("原因", "Reason");
            yield return new TmCleanerTextPair("写回", "Writeback");
            yield return new TmCleanerTextPair("整库", "Full TM");
            yield return new TmCleanerTextPair("翻译单元", "Translation Unit");
            // Complete sentences are matched whole by TranslateKnownText. Because they are among
            // the longest keys, the fragment pass also replaces them first when they are embedded
            // in longer log text.
            yield return new TmCleanerTextPair("TM Cleaner 已就绪，需要审校或保存 TM 修改时再打开。", "TM Cleaner is ready. Open it when you need to review or save TM changes.");
            yield return new TmCleanerTextPair("打开 TM Cleaner", "Open TM Cleaner");
            yield return new TmCleanerTextPair("TM Cleaner 尚未初始化。", "TM Cleaner is not initialized.");
            yield return new TmCleanerTextPair("正在打开...", "Opening...");
            yield return new TmCleanerTextPair("流程：选择TM > 选择范围 > 运行扫描 > 复核问题 > 复查保存清单 > 写回/导出", "Workflow: Select TM > Choose scope > Run scan > Review findings > Recheck pending list > Write back/export");
            yield return new TmCleanerTextPair("源文加入清单", "Queue Source");
            yield return new TmCleanerTextPair("译文加入清单", "Queue Target");
            yield return new TmCleanerTextPair("源译文加入清单", "Queue Source and Target");
            yield return new TmCleanerTextPair("更多", "More");
            yield return new TmCleanerTextPair("选择一条 Finding 后，这里会显示完整的错误分析和建议。", "Select a finding to show the full reason and suggestion.");
            yield return new TmCleanerTextPair("选中问题后自动定位 TU", "Auto-locate TU after selecting a finding");
            yield return new TmCleanerTextPair("每批条数", "Batch Size");
            yield return new TmCleanerTextPair("起始TU ID", "Start TU ID");
            // This entry and the next differ only by a space before TU. Both are listed because
            // matching is exact and does not tolerate variations in whitespace.
            yield return new TmCleanerTextPair("起始内部TU ID", "Start Internal TU ID");
            yield return new TmCleanerTextPair("起始内部 TU ID", "Start Internal TU ID");
            yield return new TmCleanerTextPair("内部TU", "Internal TU ID");
            yield return new TmCleanerTextPair("LLM并发", "LLM Concurrency");
            yield return new TmCleanerTextPair("Reason语言", "Reason Language");
            yield return new TmCleanerTextPair("学习库引用", "Learning Store Reference");
            yield return new TmCleanerTextPair("自动定位", "Auto Locate");
            yield return new TmCleanerTextPair("运行参数", "Runtime Settings");
            yield return new TmCleanerTextPair("不引用学习库", "Do Not Reference Learning Store");
            yield return new TmCleanerTextPair("仅引用当前 TM", "Reference Current TM Only");
            yield return new TmCleanerTextPair("引用全部学习库", "Reference All Learning Stores");
            // The fragment pass rewrites 中文 wherever it occurs in a message that no longer key has
            // already consumed.
            yield return new TmCleanerTextPair("中文", "Chinese");
            yield return new TmCleanerTextPair("写回预览", "Writeback Preview");
            yield return new TmCleanerTextPair("筛选", "Filter");
            yield return new TmCleanerTextPair("全部", "All");
            yield return new TmCleanerTextPair("可写入", "Writable");
            yield return new TmCleanerTextPair("阻断", "Blocked");
            yield return new TmCleanerTextPair("高风险", "High Risk");
            yield return new TmCleanerTextPair("风险", "Risk");
            yield return new TmCleanerTextPair("动作", "Action");
            yield return new TmCleanerTextPair("复查状态", "Review State");
            yield return new TmCleanerTextPair("当前译文", "Current Target");
            yield return new TmCleanerTextPair("拟写回译文", "Proposed Target");
            yield return new TmCleanerTextPair("继续备份并写回", "Continue Backup and Writeback");
            yield return new TmCleanerTextPair("关闭", "Close");
            yield return new TmCleanerTextPair("取消", "Cancel");
            // Long confirmation text is replaced before the shorter 删除 and 风险 keys it contains.
            yield return new TmCleanerTextPair("确认继续处理删除项或高风险项", "Confirm processing delete or high-risk items");
            yield return new TmCleanerTextPair("改源文", "Update Source");
            yield return new TmCleanerTextPair("改译文", "Update Target");
            yield return new TmCleanerTextPair("改源文+译文", "Update Source and Target");
            // Alternative Chinese wordings for the same three actions share their English, so
            // output reads the same whichever wording a message used.
            yield return new TmCleanerTextPair("修改源文", "Update Source");
            yield return new TmCleanerTextPair("修改译文", "Update Target");
            yield return new TmCleanerTextPair("修改源文和译文", "Update Source and Target");
            yield return new TmCleanerTextPair("删除", "Delete");
            yield return new TmCleanerTextPair("日志监控台", "Monitor Console");
            yield return new TmCleanerTextPair("清空", "Clear");
            yield return new TmCleanerTextPair("复制", "Copy");
            yield return new TmCleanerTextPair("自动滚动", "Auto Scroll");
            yield return new TmCleanerTextPair("复制选中内容", "Copy Selection");
            yield return new TmCleanerTextPair("复制全部日志", "Copy All Logs");
            yield return new TmCleanerTextPair("复制全部", "Copy All");
            yield return new TmCleanerTextPair("全选", "Select All");
            yield return new TmCleanerTextPair("导出日志监控台", "Export Monitor Console");
            yield return new TmCleanerTextPair("导出失败", "Export failed");
            yield return new TmCleanerTextPair("当前句段便捷卡片", "Current Segment Quick Card");
            yield return new TmCleanerTextPair("一键应用", "Apply");
            yield return new TmCleanerTextPair("错误分析", "Error Analysis");
            yield return new TmCleanerTextPair("未检测到 TM 控制器。", "TM controller was not detected.");
            yield return new TmCleanerTextPair("当前未选中句段。", "No segment is currently selected.");
            yield return new TmCleanerTextPair("当前句段暂无未处理问题。", "No open findings for the current segment.");
            yield return new TmCleanerTextPair("(无建议译文)", "(No suggested target)");
            yield return new TmCleanerTextPair("便捷卡片刷新失败。", "Quick card refresh failed.");
            yield return new TmCleanerTextPair("配置 TM Cleaner 授权、模型连接、整库扫描参数和本地缓存目录。", "Configure TM Cleaner licensing, model connection, Full TM scan settings, and local storage.");
            yield return new TmCleanerTextPair("商业授权", "Commercial License");
            yield return new TmCleanerTextPair("授权模式", "License Mode");
            yield return new TmCleanerTextPair("激活", "Activate");
            yield return new TmCleanerTextPair("购买", "Buy");
            yield return new TmCleanerTextPair("授权码", "License Key");
            yield return new TmCleanerTextPair("状态", "Status");
            yield return new TmCleanerTextPair("授权只控制插件功能限制；下方模型设置只用于 TM Cleaner 扫描和复查。", "Licensing only controls plugin feature limits. The model settings below are used only for TM Cleaner scans and rechecks.");
            yield return new TmCleanerTextPair("TM Cleaner 设置", "TM Cleaner Settings");
            // The ASCII parentheses in this key are not touched by the punctuation pass, which
            // only maps the full-width forms. Only the Chinese unit word has to match for the key
            // to apply.
            yield return new TmCleanerTextPair("Timeout (秒)", "Timeout (sec)");
            // Repeats an earlier entry with the same English. Table order and stable sorting make
            // the earlier entry the one that applies.
            yield return new TmCleanerTextPair("整库每批条数", "Full TM Batch Size");
            yield return new TmCleanerTextPair("起始 TU ID", "Start TU ID");
            yield return new TmCleanerTextPair("LLM 并发", "LLM Concurrency");
            yield return new TmCleanerTextPair("字体大小", "Font Size");
            yield return new TmCleanerTextPair("重新读取", "Reload");
            yield return new TmCleanerTextPair("TM Cleaner 设置已保存。缓存目录调整会在重新打开 Trados 后完整生效。", "TM Cleaner settings have been saved. Storage folder changes take full effect after reopening Trados.");
            yield return new TmCleanerTextPair("设置保存失败", "Settings save failed");
            yield return new TmCleanerTextPair("请先输入插件授权码。", "Enter the plugin license key first.");
            // Longer than 状态：, so a full status line is translated as a unit before the bare
            // prefix entry can act.
            yield return new TmCleanerTextPair("状态：正在激活...", "Status: activating...");
            yield return new TmCleanerTextPair("插件授权已激活。", "Plugin license activated.");
            yield return new TmCleanerTextPair("插件授权激活失败。", "Plugin license activation failed.");
            yield return new TmCleanerTextPair("插件授权激活失败", "Plugin license activation failed");
            yield return new TmCleanerTextPair("选择 TM Cleaner 缓存目录", "Choose the TM Cleaner storage folder");
            // A prefix fragment that ends with a full-width colon. Its English adds a trailing
            // space, so a value that follows stays separated: 状态：OK becomes "Status: OK". The same
            // pair appears again lower in the table.
            yield return new TmCleanerTextPair("状态：", "Status: ");
            yield return new TmCleanerTextPair("访问：", "Access: ");
            yield return new TmCleanerTextPair("无法读取 TM Cleaner 设置。", "Unable to read TM Cleaner settings.");
            // The example URL is part of both sides, so this key matches only this exact sentence.
            // Any other URL in a message is left untouched by the fragment pass.
            yield return new TmCleanerTextPair("Base URL 无效，请填写完整地址，例如 https://api.openai.com/v1。", "Invalid Base URL. Enter a full address, for example https://api.openai.com/v1.");
            yield return new TmCleanerTextPair("Base URL 只支持 http 或 https。", "Base URL supports only http or https.");
            // The trailing space is part of these keys, so they match only where the word is
            // followed by a space. Example: 删除 12 becomes "Delete 12" through this three-character
            // key. Text without the space is handled by the shorter bare entry.
            yield return new TmCleanerTextPair("源文 ", "Source ");
            yield return new TmCleanerTextPair("译文 ", "Target ");
            yield return new TmCleanerTextPair("源文/译文 ", "Source/target ");
            yield return new TmCleanerTextPair("删除 ", "Delete ");
            yield return new TmCleanerTextPair("(全局)", "(Global)");
            yield return new TmCleanerTextPair("TM 页面监控台已启动，等待任务。", "TM page monitor started and is waiting for tasks.");
            yield return new TmCleanerTextPair("TM Cleaner 存储目录：", "TM Cleaner storage folder: ");
            // This entry and the next are the Chinese text before and after an inserted
            // environment-variable name. Each half is replaced separately, and the full-width
            // opening parenthesis is already part of the first key.
            yield return new TmCleanerTextPair("（可通过环境变量 ", " (can be customized with environment variable ");
            yield return new TmCleanerTextPair(" 自定义）。", ").");
            yield return new TmCleanerTextPair("为避免拖慢 Studio，TM 上下文会低频刷新；定位按钮会按 TU token 直读后调用 Studio 原生筛选定位。", "To keep Studio responsive, TM context refreshes at a low frequency; Locate reads by TU token first, then uses Studio native filtering.");
            yield return new TmCleanerTextPair("TM Cleaner 已打开；状态、问题和保存清单正在后台加载。", "TM Cleaner is open; status, findings, and the pending list are loading in the background.");
            yield return new TmCleanerTextPair("设置未保存：", "Settings were not saved: ");
            yield return new TmCleanerTextPair("正在保存设置...", "Saving settings...");
            yield return new TmCleanerTextPair("设置已保存。缓存目录调整会在重新打开 Trados 后完整生效。", "Settings saved. Storage folder changes take full effect after reopening Trados.");
            // This key contains the shorter key Reason语言. The whole sentence is longer and is
            // replaced first, so the inner entry does not apply to it.
            yield return new TmCleanerTextPair("设置已保存（BaseURL/Model/Timeout/Retry/Prompt/Reason语言/缓存目录）。", "Settings saved (Base URL/model/timeout/retry/prompt/reason language/storage folder).");
            yield return new TmCleanerTextPair("设置保存失败：", "Settings save failed: ");
            yield return new TmCleanerTextPair("LLM 连通测试未执行：", "LLM connection test was not run: ");
            yield return new TmCleanerTextPair("正在测试 LLM 连通性...", "Testing LLM connection...");
            yield return new TmCleanerTextPair("LLM 连通测试失败：", "LLM connection test failed: ");
            yield return new TmCleanerTextPair("选择 TM Cleaner 缓存、记录和学习库保存目录", "Choose the TM Cleaner folder for cache, records, and learning store");
            yield return new TmCleanerTextPair("当前范围没有可审校的 TM 行。", "The current scope has no TM rows to review.");
            yield return new TmCleanerTextPair("当前范围无可审校条目。", "The current scope has no reviewable items.");
            yield return new TmCleanerTextPair("当前选中/当前页", "Current selection/page");
            yield return new TmCleanerTextPair("已开始审校当前范围。", "Started reviewing the current scope.");
            yield return new TmCleanerTextPair("审校整库需要先打开一个文件型 TM。", "Open a file-based TM before reviewing the full TM.");
            yield return new TmCleanerTextPair("Full TM 审校未执行：TM路径不可用。", "Full TM review was not run: TM path is unavailable.");
            yield return new TmCleanerTextPair("已开始审校整库。", "Started reviewing the full TM.");
            yield return new TmCleanerTextPair("已取消整库审校。", "Full TM review was canceled.");
            // Messages in this block are built by joining pieces with numbers and TM names, which
            // is why keys start or end mid-sentence. Example: Full TM 将从 TU >= 5 开始。 matches the
            // "Full TM 将从 TU >= " prefix and the " 开始。" suffix. It becomes "Full TM will start
            // from TU >= 5.".
            yield return new TmCleanerTextPair("Full TM 断点已清除，将从头检查。TM=", "Full TM checkpoint cleared; review will start from the beginning. TM=");
            yield return new TmCleanerTextPair("Full TM 将从断点续查：已处理 ", "Full TM will resume from checkpoint: processed ");
            yield return new TmCleanerTextPair("Full TM 将从当前开放问题的最大内部 TU ID 之后继续：从内部 TU ID >= ", "Full TM will continue after the highest internal TU ID in current open findings: internal TU ID >= ");
            yield return new TmCleanerTextPair("Full TM 将从内部 TU ID >= ", "Full TM will start from internal TU ID >= ");
            yield return new TmCleanerTextPair("Full TM 将从当前开放问题的最大 TU 之后继续：从 TU >= ", "Full TM will continue after the highest current open finding: from TU >= ");
            yield return new TmCleanerTextPair("Full TM 将从 TU >= ", "Full TM will start from TU >= ");
            // Shares its Chinese text with the next entry, whose English differs. Both methods
            // stop at, or replace with, this first one.
            yield return new TmCleanerTextPair(" 开始，忽略断点。TM=", ", checkpoint ignored. TM=");
            yield return new TmCleanerTextPair(" 开始，忽略断点。TM=", ", ignoring checkpoint. TM=");
            yield return new TmCleanerTextPair(" 开始。", ".");
            yield return new TmCleanerTextPair("Full TM 断点缓存目录：", "Full TM checkpoint folder: ");
            yield return new TmCleanerTextPair(" 条。TM=", " items. TM=");
            yield return new TmCleanerTextPair(" 条。", " items.");
            yield return new TmCleanerTextPair("选择整库扫描起点", "Choose Full TM Scan Start");
            yield return new TmCleanerTextPair("请选择本次 Full TM 扫描从哪里开始", "Choose where this Full TM scan should start");
            yield return new TmCleanerTextPair("继续上次未完成的扫描（暂无可用断点）", "Continue the previous unfinished scan (no checkpoint available)");
            yield return new TmCleanerTextPair("继续上次未完成的扫描", "Continue the previous unfinished scan");
            yield return new TmCleanerTextPair("从指定 TU ID 开始", "Start from a specified TU ID");
            yield return new TmCleanerTextPair("从指定内部 TU ID 开始", "Start from a specified internal TU ID");
            yield return new TmCleanerTextPair("从头重新扫描", "Rescan from the beginning");
            yield return new TmCleanerTextPair("跳过现有问题后继续扫描（当前没有开放问题）", "Continue after existing findings (no open findings)");
            yield return new TmCleanerTextPair("跳过现有问题后继续扫描", "Continue after existing findings");
            // The recorded count is inserted between this key and the " 条完成记录。" suffix below. Each
            // piece is translated on its own, and the number passes through.
            yield return new TmCleanerTextPair("使用已保存的断点，跳过已经完成的 TU。已记录 ", "Use the saved checkpoint and skip completed TUs. Recorded ");
            yield return new TmCleanerTextPair(" 条完成记录。", " completed records.");
            yield return new TmCleanerTextPair("默认使用当前填写值；可临时调整。本次会忽略旧断点。", "Uses the current value by default; you can adjust it for this run. Existing checkpoints will be ignored.");
            yield return new TmCleanerTextPair("默认使用当前填写的内部 TU ID；可临时调整。本次会忽略旧断点。", "Uses the current internal TU ID by default; you can adjust it for this run. Existing checkpoints will be ignored.");
            yield return new TmCleanerTextPair("在这里填写本次要开始检查的 TU ID；会忽略旧断点。", "Enter the TU ID where this run should start. Existing checkpoints will be ignored.");
            yield return new TmCleanerTextPair("在这里填写本次要开始检查的内部 TU ID；它是 Trados 定位 ID，不是第 N 条。本次会忽略旧断点。", "Enter the internal TU ID where this run should start. It is a Trados locate ID, not row number N. Existing checkpoints will be ignored.");
            yield return new TmCleanerTextPair("根据当前开放问题的最大 TU ID，下一条从 TU ID >= ", "Based on the highest current open finding, the next item starts from TU ID >= ");
            yield return new TmCleanerTextPair("根据当前开放问题的最大内部 TU ID，下一条从内部 TU ID >= ", "Based on the highest internal TU ID in current open findings, the next item starts from internal TU ID >= ");
            yield return new TmCleanerTextPair("当前没有开放问题，无法计算可跳过的位置。", "There are no open findings, so no skip position can be calculated.");
            yield return new TmCleanerTextPair("清除本 TM 的整库扫描断点，从第一条 TU 重新检查。", "Clear this TM's Full TM scan checkpoint and review again from the first TU.");
            yield return new TmCleanerTextPair("开始扫描", "Start Scan");
            yield return new TmCleanerTextPair("请先填写大于 0 的起始 TU ID。", "Enter a start TU ID greater than 0 first.");
            yield return new TmCleanerTextPair("请先填写大于 0 的起始内部 TU ID。", "Enter a start internal TU ID greater than 0 first.");
            yield return new TmCleanerTextPair("Full TM 起点：按设置的内部 TU ID，从内部 TU ID >= ", "Full TM start: using configured internal TU ID, from internal TU ID >= ");
            yield return new TmCleanerTextPair("Full TM 起点：按当前问题列表最大内部 TU ID 之后继续，从内部 TU ID >= ", "Full TM start: continuing after the highest internal TU ID in the current findings list, from internal TU ID >= ");
            yield return new TmCleanerTextPair("Full TM 断点续查：从已返回的内部 TU ID ", "Full TM checkpoint resume: continuing after returned internal TU ID ");
            yield return new TmCleanerTextPair(" 之后继续；本次从内部 TU ID >= ", "; this run starts from internal TU ID >= ");
            yield return new TmCleanerTextPair("Full TM 本次按用户指定起始内部 TU ID 执行：从内部 TU ID >= ", "Full TM is using the user-specified start internal TU ID: from internal TU ID >= ");
            yield return new TmCleanerTextPair(" 开始，忽略旧断点。", ", ignoring old checkpoint.");
            yield return new TmCleanerTextPair(" 开始；本次忽略旧断点。", ", ignoring old checkpoint for this run.");
            yield return new TmCleanerTextPair("Local QA Full TM uses user start internal TU ID: ", "Local QA Full TM uses user start internal TU ID: ");
            yield return new TmCleanerTextPair("Local QA Full TM 使用用户起始内部 TU ID：", "Local QA Full TM uses user start internal TU ID: ");
            // Progress pieces for requests. A request number and an internal TU ID appear between
            // them in a composed message.
            yield return new TmCleanerTextPair("正在发送请求 #", "Sending request #");
            yield return new TmCleanerTextPair("，内部 TU ID=", ", internal TU ID=");
            yield return new TmCleanerTextPair("内部 TU ID 无效。", "Internal TU ID is invalid.");
            yield return new TmCleanerTextPair("恢复说明：本次写回未生成可用备份。请根据报告中的内部 TU ID/GUID、原文、译文和字段信息在 TM 原生界面人工恢复。", "Recovery note: no usable backup was generated for this writeback. Use the internal TU ID/GUID, original source/target, and field information in the report to restore manually in the native TM UI.");
            // Begins with a full-width full stop, so it matches only where that stop directly
            // precedes the sentence. The English side starts with an ASCII period instead.
            yield return new TmCleanerTextPair("。如只恢复单条 TU，请根据报告中的内部 TU ID/GUID、原 source/target 和字段 JSON 在 TM 原生界面人工恢复。", ". To restore a single TU, use the internal TU ID/GUID, original source/target, and fields JSON in the report to restore manually in the native TM UI.");
            yield return new TmCleanerTextPair("已请求取消当前任务。", "Cancel requested for the current task.");
            yield return new TmCleanerTextPair("已请求暂停 LLM 检查。", "Pause requested for LLM review.");
            yield return new TmCleanerTextPair("已请求继续 LLM 检查。", "Resume requested for LLM review.");
            // These keys carry their leading full-width comma or colon themselves, so the
            // punctuation pass never sees that character. The English sides supply their own ASCII
            // separators.
            yield return new TmCleanerTextPair("：已处理 ", ": processed ");
            yield return new TmCleanerTextPair("，后面还有 ", ", with ");
            yield return new TmCleanerTextPair(" 个任务", " tasks remaining");
            yield return new TmCleanerTextPair("LLM 检查已暂停：", "LLM review paused: ");
            yield return new TmCleanerTextPair("任务进行中：", "Task in progress: ");
            yield return new TmCleanerTextPair("任务已结束。", "Task finished.");
            yield return new TmCleanerTextPair("TM Cleaner 当前不可用，无法加入保存清单。", "TM Cleaner is currently unavailable; cannot add to the pending list.");
            yield return new TmCleanerTextPair("正在保存到 TM，请稍后再添加修改。", "Saving to TM. Add changes after saving finishes.");
            yield return new TmCleanerTextPair("已加入保存清单：", "Added to pending list: ");
            yield return new TmCleanerTextPair("顶部编辑已加入保存清单：动作=", "Top editor change added to pending list: action=");
            yield return new TmCleanerTextPair("，内部 TU ID ", ", internal TU ID ");
            yield return new TmCleanerTextPair("，内部 TU ID=", ", internal TU ID=");
            yield return new TmCleanerTextPair("当前没有可处理的 TM 行。", "There is no processable TM row.");
            yield return new TmCleanerTextPair("，数量=", ", count=");
            yield return new TmCleanerTextPair("，共 ", ", total ");
            yield return new TmCleanerTextPair("TM 写入服务当前不可用。", "TM write service is currently unavailable.");
            yield return new TmCleanerTextPair("正在保存到 TM。", "Saving to TM.");
            yield return new TmCleanerTextPair("无法解析要处理的 TU。请先选择问题句段，或在 TM 原生界面选中对应行。", "Cannot resolve the TU to process. Select a finding segment first, or select the matching row in the native TM UI.");
            yield return new TmCleanerTextPair("顶部编辑内容未变化，无需加入保存清单或保存到 TM。", "The top editor content has not changed; nothing needs to be added to the pending list or saved to TM.");
            yield return new TmCleanerTextPair("TM Cleaner 当前不可用，无法执行本地规则 QA。", "TM Cleaner is currently unavailable; cannot run local rule QA.");
            yield return new TmCleanerTextPair("本地规则 QA 需要当前行或选中的 TM 行。", "Local rule QA needs the current row or selected TM rows.");
            yield return new TmCleanerTextPair("本地规则QA 当前选中/当前页", "Local Rule QA Current Selection/Page");
            yield return new TmCleanerTextPair("已开始检查当前范围。", "Started checking the current scope.");
            yield return new TmCleanerTextPair("本地规则QA任务已提交：条目数=", "Local rule QA task submitted: items=");
            yield return new TmCleanerTextPair("本地规则 QA 整库检查需要先打开一个文件型 TM。", "Open a file-based TM before running local rule QA on the full TM.");
            yield return new TmCleanerTextPair("本地规则QA整库未执行：TM路径不可用。", "Local rule QA full TM was not run: TM path is unavailable.");
            yield return new TmCleanerTextPair("已开始本地规则 QA 整库检查。", "Started local rule QA for the full TM.");
            yield return new TmCleanerTextPair("本地规则QA整库任务已提交：TM=", "Local rule QA full TM task submitted: TM=");
            yield return new TmCleanerTextPair("保存清单为空，无法复查。", "The pending list is empty; cannot recheck.");
            yield return new TmCleanerTextPair("删除操作无需译文 QA，保存前请确认确实要删除该 TU。", "Delete operations do not need target QA. Confirm that this TU should be deleted before saving.");
            yield return new TmCleanerTextPair("本地 QA 未发现问题。", "Local QA found no issues.");
            yield return new TmCleanerTextPair("本地 QA 发现一句多译/多句一译一致性问题。", "Local QA found a one-to-many or many-to-one consistency issue.");
            // A number goes between this prefix and the " 个问题。" suffix that follows. Example: 本地
            // QA 发现 2 个问题。 becomes "Local QA found 2 issues.".
            yield return new TmCleanerTextPair("本地 QA 发现 ", "Local QA found ");
            yield return new TmCleanerTextPair(" 个问题。", " issues.");
            yield return new TmCleanerTextPair("保存清单本地复查通过。绿色项可保存到 TM。", "Pending list local recheck passed. Green items can be saved to TM.");
            yield return new TmCleanerTextPair("保存清单本地复查发现问题。红色项需确认误报或继续修改。", "Pending list local recheck found issues. Red items need false-positive confirmation or further edits.");
            yield return new TmCleanerTextPair("保存清单本地复查完成：发现 ", "Pending list local recheck completed: found ");
            yield return new TmCleanerTextPair("当前 TM 路径不可用，无法执行 LLM 复查。", "Current TM path is unavailable; cannot run LLM recheck.");
            yield return new TmCleanerTextPair("删除操作无需 LLM 译文复查，保存前请确认确实要删除该 TU。", "Delete operations do not need LLM target recheck. Confirm that this TU should be deleted before saving.");
            yield return new TmCleanerTextPair("保存清单中没有需要 LLM 复查的译文修改。", "The pending list has no target edits that need LLM recheck.");
            yield return new TmCleanerTextPair("保存清单复查", "Pending List Recheck");
            yield return new TmCleanerTextPair("已提交保存清单 LLM 复查。复查期间可继续查看问题列表。", "Pending list LLM recheck submitted. You can keep reviewing findings while it runs.");
            yield return new TmCleanerTextPair("LLM 历史记录导入完成：", "LLM history import completed: ");
            yield return new TmCleanerTextPair("LLM 历史记录导入失败：", "LLM history import failed: ");
            yield return new TmCleanerTextPair("正在保存到 TM，暂时不能采用建议。", "Saving to TM. Suggestions cannot be applied right now.");
            yield return new TmCleanerTextPair("请先选择一条带建议的问题。", "Select a finding with a suggestion first.");
            yield return new TmCleanerTextPair("当前 TM 路径不可用，无法采用建议。", "Current TM path is unavailable; cannot apply the suggestion.");
            yield return new TmCleanerTextPair("用户已采用 Finding 建议。", "User applied the finding suggestion.");
            yield return new TmCleanerTextPair("未能加入保存清单；请确认所选问题有建议且 TU 可解析。", "Could not add to the pending list. Make sure the selected finding has a suggestion and the TU can be resolved.");
            // Count suffixes begin with a space because a number precedes them. Example: 3
            // 条建议已加入保存清单 becomes "3 suggestions added to the pending list".
            yield return new TmCleanerTextPair(" 条建议已加入保存清单", " suggestions added to the pending list");
            yield return new TmCleanerTextPair(" 条未处理。", " skipped.");
            // The curly quotes are part of this key, and its English uses escaped ASCII quotes. If
            // only 保存到TM were matched inside other text, the punctuation pass would still turn
            // leftover curly quotes into ASCII double quotes.
            yield return new TmCleanerTextPair("确认无误后点击“保存到TM”。", "Click \"Save to TM\" after confirming.");
            yield return new TmCleanerTextPair("批量采用建议已加入保存清单：", "Batch suggestions added to pending list: ");
            yield return new TmCleanerTextPair(" 条，跳过 ", " items, skipped ");
            yield return new TmCleanerTextPair("正在保存到 TM，暂时不能加入删除。", "Saving to TM. Delete operations cannot be queued right now.");
            yield return new TmCleanerTextPair("请先在审校列表选择一条问题记录。", "Select a finding in the review list first.");
            yield return new TmCleanerTextPair("未能加入删除；请确认所选问题有有效 TU ID/GUID。", "Could not queue delete. Make sure the selected finding has a valid TU ID/GUID.");
            yield return new TmCleanerTextPair("未能加入删除；请确认所选问题有有效内部 TU ID/GUID。", "Could not queue delete. Make sure the selected finding has a valid internal TU ID/GUID.");
            yield return new TmCleanerTextPair(" 条删除操作已加入保存清单", " delete operations added to the pending list");
            yield return new TmCleanerTextPair("复查无误后再保存到 TM。", "Save to TM after recheck confirms the changes.");
            yield return new TmCleanerTextPair("批量删除已加入保存清单：", "Batch deletes added to pending list: ");
            yield return new TmCleanerTextPair("删除操作已加入保存清单，复查无误后再保存到 TM。", "Delete operation added to the pending list. Save to TM after recheck confirms it.");
            yield return new TmCleanerTextPair("删除已加入保存清单：TU ", "Delete added to pending list: TU ");
            yield return new TmCleanerTextPair("删除已加入保存清单：内部 TU ID ", "Delete added to pending list: internal TU ID ");
            yield return new TmCleanerTextPair("该问题缺少有效 TU ID，无法加入删除。", "This finding has no valid TU ID and cannot be queued for delete.");
            yield return new TmCleanerTextPair("该问题缺少有效内部 TU ID，无法加入删除。", "This finding has no valid internal TU ID and cannot be queued for delete.");
            // Long sentences that contain other keys, such as 定位 TU and TU GUID text, are replaced
            // whole before those shorter keys can split them.
            yield return new TmCleanerTextPair("该问题缺少 TU GUID，且未能从当前 TM 自动解析。请先确认已打开对应 SDLTM，再点击“定位 TU”。", "This finding has no TU GUID, and it could not be resolved from the current TM. Confirm the matching SDLTM is open, then click \"Locate TU\".");
            yield return new TmCleanerTextPair("批量解析 TU 时打开 TM 失败：", "Opening TM for batch TU resolution failed: ");
            yield return new TmCleanerTextPair("自动解析 TU 失败：TU ", "Automatic TU resolution failed: TU ");
            yield return new TmCleanerTextPair("，原因=", ", reason=");
            yield return new TmCleanerTextPair("，原因：", ", reason: ");
            yield return new TmCleanerTextPair("请先选择一条问题记录。", "Select one finding first.");
            yield return new TmCleanerTextPair("所选问题记录已经关闭。", "The selected finding is already closed.");
            yield return new TmCleanerTextPair(" 条问题已标记为在 TM 原生界面处理。", " findings marked as handled in the native TM UI.");
            yield return new TmCleanerTextPair("批量关闭问题（已在 TM 原生界面处理）：", "Batch close findings (handled in native TM UI): ");
            yield return new TmCleanerTextPair("批量误报写入学习库失败：", "Batch false-positive write to learning store failed: ");
            yield return new TmCleanerTextPair("误报写入学习库失败：TU ", "False-positive write to learning store failed: TU ");
            yield return new TmCleanerTextPair("未能忽略所选问题；请确认记录仍为开放状态。", "Could not ignore the selected findings. Make sure they are still open.");
            yield return new TmCleanerTextPair(" 条问题已作为误报忽略", " findings ignored as false positives");
            yield return new TmCleanerTextPair("批量忽略误报并写入学习库：", "Batch ignored as false positives and written to learning store: ");
            yield return new TmCleanerTextPair(" 条，失败/跳过 ", " items, failed/skipped ");
            yield return new TmCleanerTextPair("这条 Finding 没有可直接采用的修改建议；请人工确认后再编辑或忽略。", "This finding has no directly applicable suggestion. Confirm manually, then edit or ignore it.");
            yield return new TmCleanerTextPair("无法解析 TU ", "Cannot resolve TU ");
            yield return new TmCleanerTextPair("，请确认已打开对应 SDLTM 或先定位该 TU。", ". Confirm the matching SDLTM is open or locate the TU first.");
            yield return new TmCleanerTextPair("已自动还原原生Tag：TU ", "Native tags restored automatically: TU ");
            yield return new TmCleanerTextPair("TM Cleaner 当前不可用，无法保存到 TM。", "TM Cleaner is currently unavailable; cannot save to TM.");
            yield return new TmCleanerTextPair("Trados 正在关闭，已停止保存。", "Trados is closing; save has been stopped.");
            yield return new TmCleanerTextPair("保存清单为空。", "The pending list is empty.");
            yield return new TmCleanerTextPair("当前 TM 路径不可用，无法保存。", "Current TM path is unavailable; cannot save.");
            yield return new TmCleanerTextPair("保存清单里没有有效修改。", "The pending list has no valid changes.");
            // A count goes between this prefix and one of the two question suffixes that follow,
            // chosen by whether the items are red or not yet rechecked.
            yield return new TmCleanerTextPair("保存清单中有 ", "The pending list has ");
            yield return new TmCleanerTextPair(" 条红色复查问题。是否仍然保存到 TM？", " red recheck issues. Save to TM anyway?");
            yield return new TmCleanerTextPair("已暂停保存。请先确认红色问题、忽略误报或继续修改。", "Save paused. Confirm red issues, ignore false positives, or continue editing first.");
            yield return new TmCleanerTextPair(" 条尚未完成复查。是否仍然保存到 TM？", " items that have not completed recheck. Save to TM anyway?");
            yield return new TmCleanerTextPair("已暂停保存。可先点击本地复查或 LLM 复查保存清单。", "Save paused. You can run local or LLM recheck on the pending list first.");
            yield return new TmCleanerTextPair("没有可写回的项目。", "There are no items to write back.");
            yield return new TmCleanerTextPair("当前 TM 路径不可用，无法写回。", "Current TM path is unavailable; cannot write back.");
            yield return new TmCleanerTextPair("保存清单", "Pending List");
            yield return new TmCleanerTextPair("正在生成写回预览...", "Generating writeback preview...");
            yield return new TmCleanerTextPair("正在生成写回预览：", "Generating writeback preview: ");
            yield return new TmCleanerTextPair("正在生成写回预览 ", "Generating writeback preview ");
            yield return new TmCleanerTextPair("写回预览生成失败：", "Writeback preview generation failed: ");
            yield return new TmCleanerTextPair("写回预览发现所有项目均被阻断，未执行写回。", "Writeback preview found that all items are blocked; writeback was not run.");
            yield return new TmCleanerTextPair("写回预览阻断：没有可写入项目。", "Writeback preview blocked: no writable items.");
            yield return new TmCleanerTextPair("已取消写回。", "Writeback canceled.");
            yield return new TmCleanerTextPair("没有可写入项目。", "There are no writable items.");
            yield return new TmCleanerTextPair("写回锁定失败，已停止写回：", "Writeback lock failed; writeback stopped: ");
            yield return new TmCleanerTextPair("写回锁定失败：", "Writeback lock failed: ");
            yield return new TmCleanerTextPair("正在创建写回前备份...", "Creating pre-writeback backup...");
            yield return new TmCleanerTextPair("写回前备份失败，已停止写回：", "Pre-writeback backup failed; writeback stopped: ");
            yield return new TmCleanerTextPair("写回前备份失败：", "Pre-writeback backup failed: ");
            yield return new TmCleanerTextPair("正在保存到 TM...", "Saving to TM...");
            yield return new TmCleanerTextPair("已提交安全写回任务：可写入 ", "Safe writeback task submitted: writable ");
            yield return new TmCleanerTextPair(" 项；备份=", " items; backup=");
            yield return new TmCleanerTextPair("保存到 TM 失败：", "Save to TM failed: ");
            yield return new TmCleanerTextPair("一键应用写回失败：TU ", "One-click apply writeback failed: TU ");
            yield return new TmCleanerTextPair(" 保留在列表中。", " remains in the list.");
            yield return new TmCleanerTextPair("写回未确认成功：TU ", "Writeback was not confirmed successful: TU ");
            yield return new TmCleanerTextPair(" 已保留在保存清单中。", " has been kept in the pending list.");
            yield return new TmCleanerTextPair("一键应用写回成功：TU ", "One-click apply writeback succeeded: TU ");
            yield return new TmCleanerTextPair("，该卡片已自动隐藏。", "; the card was hidden automatically.");
            yield return new TmCleanerTextPair("已保存到 TM。", "Saved to TM.");
            // The English side drops the words 本次有, so the count that follows attaches directly to
            // "Save reminder: " and then to the " 条跳过" suffix.
            yield return new TmCleanerTextPair("保存提醒：本次有 ", "Save reminder: ");
            yield return new TmCleanerTextPair(" 条跳过，请检查原因。", " items were skipped. Check the reasons.");
            yield return new TmCleanerTextPair("写回报告已生成：JSON=", "Writeback report generated: JSON=");
            yield return new TmCleanerTextPair("；XLSX=", "; XLSX=");
            yield return new TmCleanerTextPair(" 写回报告：", " Writeback report: ");
            yield return new TmCleanerTextPair("写回报告生成失败：", "Writeback report generation failed: ");
            yield return new TmCleanerTextPair("写回完成：已刷新插件列表；未自动触发 Studio 查询句段/筛选。", "Writeback completed: plugin lists refreshed; Studio segment lookup/filter was not triggered automatically.");
            yield return new TmCleanerTextPair("正在保存到 TM，暂时不能清空保存清单。", "Saving to TM. The pending list cannot be cleared right now.");
            yield return new TmCleanerTextPair("保存清单已清空。", "Pending list cleared.");
            yield return new TmCleanerTextPair("已清空保存清单。", "Pending list cleared.");
            yield return new TmCleanerTextPair("正在保存到 TM，暂时不能撤回修改。", "Saving to TM. Changes cannot be withdrawn right now.");
            yield return new TmCleanerTextPair("请先选择一条保存清单里的修改。", "Select one pending-list change first.");
            yield return new TmCleanerTextPair("这条修改已经不在保存清单中。", "This change is no longer in the pending list.");
            yield return new TmCleanerTextPair("已撤回修改。", "Change withdrawn.");
            yield return new TmCleanerTextPair("已撤回保存清单修改：TU ", "Pending-list change withdrawn: TU ");
            yield return new TmCleanerTextPair("保存清单项缺少有效 TU ID，无法定位。", "The pending-list item has no valid TU ID and cannot be located.");
            yield return new TmCleanerTextPair("保存清单项缺少有效内部 TU ID，无法定位。", "The pending-list item has no valid internal TU ID and cannot be located.");
            yield return new TmCleanerTextPair("保存清单详情 - TU ", "Pending List Details - TU ");
            yield return new TmCleanerTextPair("保存清单详情 - 内部 TU ID ", "Pending List Details - Internal TU ID ");
            // Same pair as the earlier 状态： entry. The earlier one applies, and both give the same
            // English.
            yield return new TmCleanerTextPair("状态：", "Status: ");
            yield return new TmCleanerTextPair("原源文", "Original Source");
            yield return new TmCleanerTextPair("原译文", "Original Target");
            yield return new TmCleanerTextPair("修改后源文", "Edited Source");
            yield return new TmCleanerTextPair("修改后译文", "Edited Target");
            yield return new TmCleanerTextPair("复查意见", "Review Notes");
            yield return new TmCleanerTextPair("修改差异", "Change Diff");
            yield return new TmCleanerTextPair("保存编辑", "Save Edits");
            yield return new TmCleanerTextPair("人工确认无误", "Confirm Manually");
            yield return new TmCleanerTextPair("撤回", "Withdraw");
            yield return new TmCleanerTextPair("已在详情窗口编辑，建议重新复查。", "Edited in the detail window; recheck is recommended.");
            yield return new TmCleanerTextPair("保存清单详情已更新。", "Pending-list details updated.");
            yield return new TmCleanerTextPair("保存清单详情编辑完成：TU ", "Pending-list detail edit completed: TU ");
            yield return new TmCleanerTextPair("人工确认无误。", "Confirmed manually.");
            yield return new TmCleanerTextPair("已人工确认无误，保存清单项已标绿。", "Confirmed manually; the pending-list item is marked green.");
            yield return new TmCleanerTextPair("保存清单人工确认无误：TU ", "Pending-list item manually confirmed: TU ");
            yield return new TmCleanerTextPair("复查发现问题。", "Review found an issue.");
            yield return new TmCleanerTextPair("复查发现问题", "Review found an issue");
            yield return new TmCleanerTextPair("复查：", "Review: ");
            yield return new TmCleanerTextPair("证据：", "Evidence: ");
            yield return new TmCleanerTextPair("建议：", "Suggestion: ");
            yield return new TmCleanerTextPair("LLM 复查未发现问题。", "LLM review found no issues.");
            yield return new TmCleanerTextPair("保存清单 LLM 复查完成。绿色项可保存到 TM，红色项需确认。", "Pending list LLM review completed. Green items can be saved to TM; red items need confirmation.");
            yield return new TmCleanerTextPair("源文差异：", "Source diff:");
            yield return new TmCleanerTextPair("译文差异：", "Target diff:");
            yield return new TmCleanerTextPair("删除 TU。写回后该 TU 将从 TM 中删除。", "Delete TU. This TU will be removed from the TM after writeback.");
            yield return new TmCleanerTextPair("无文本变化。", "No text changes.");
            yield return new TmCleanerTextPair("删除：", "Removed: ");
            yield return new TmCleanerTextPair("新增：", "Added: ");
            // Contains 删除 and 新增 inside a longer sentence. It is replaced whole before the short
            // "删除：" and "新增：" prefix keys above.
            yield return new TmCleanerTextPair("Diff 说明：点击红色删除/绿色新增可撤回该处修改；再次点击恢复。", "Diff note: click red removals or green additions to undo that change; click again to restore it.");
            yield return new TmCleanerTextPair("撤回忽略误报时删除学习库记录失败：", "Failed to delete learning-store record while undoing false-positive ignore: ");
            yield return new TmCleanerTextPair("已撤回最近一次忽略误报。", "Most recent false-positive ignore has been undone.");
            yield return new TmCleanerTextPair("已撤回忽略误报：TU ", "False-positive ignore undone: TU ");
            yield return new TmCleanerTextPair("正在保存到 TM，暂时不能清空问题列表。", "Saving to TM. Findings cannot be cleared right now.");
            yield return new TmCleanerTextPair("问题列表已清空。", "Findings cleared.");
            yield return new TmCleanerTextPair("已清空问题列表。", "Findings cleared.");
            yield return new TmCleanerTextPair("已记录原生 TM 编辑到 revision history：", "Native TM edit recorded to revision history: ");
            // Ends with a full-width opening parenthesis. When a full-width closing parenthesis
            // follows the inserted TU value, the punctuation pass turns it into ")".
            yield return new TmCleanerTextPair("联动定位：已根据 TM 当前行自动定位到对应 Finding（TU ", "Linked locate: matched the current TM row to the corresponding finding (TU ");
            yield return new TmCleanerTextPair("联动定位：已高亮 TM 第 ", "Linked locate: highlighted TM row ");
            yield return new TmCleanerTextPair(" 行，TU ", ", TU ");
            yield return new TmCleanerTextPair("已定位到 TU ", "Located TU ");
            yield return new TmCleanerTextPair("已通过 Studio 原生筛选定位到 TU ", "Located TU with Studio native filtering: ");
            yield return new TmCleanerTextPair("联动定位：已按 TU token 直读内容，并通过 Studio 原生筛选高亮 TU ", "Linked locate: read by TU token and highlighted TU with Studio native filtering ");
            yield return new TmCleanerTextPair("已直接读取 TU ", "Directly read TU ");
            yield return new TmCleanerTextPair(" 的内容，但 Studio 原生筛选未能自动高亮。原因：", " content, but Studio native filtering could not highlight it automatically. Reason: ");
            yield return new TmCleanerTextPair("定位未高亮：TU ", "Locate did not highlight: TU ");
            yield return new TmCleanerTextPair(" 已直读，原生筛选未选中。原因：", " was read directly, but native filtering did not select it. Reason: ");
            yield return new TmCleanerTextPair("联动定位：未能按 token 直读，但已用 Finding 内容在 Studio 原生筛选结果中高亮 TU ", "Linked locate: token read failed, but finding content highlighted TU in Studio native filter results ");
            yield return new TmCleanerTextPair("未能定位 TU ", "Could not locate TU ");
            yield return new TmCleanerTextPair("。已检查当前页、按 token 直读，并尝试 Studio 原生筛选。原因：", ". Checked current page, direct token read, and Studio native filtering. Reason: ");
            yield return new TmCleanerTextPair("定位未找到：TU ", "Locate did not find TU ");
            yield return new TmCleanerTextPair("。已清除该 TU 的定位缓存；未调用逐页翻页，问题记录保留。", ". Locate cache for this TU was cleared; page-by-page navigation was not called, and the finding was kept.");
            yield return new TmCleanerTextPair("联动定位失败：", "Linked locate failed: ");
            yield return new TmCleanerTextPair("直接读取 TU 失败：TU ", "Direct TU read failed: TU ");
            yield return new TmCleanerTextPair("已按 TU token 直接读取内容：TU ", "Directly read content by TU token: TU ");
            yield return new TmCleanerTextPair("无法恢复 TM 常规页：当前 TM 维护会话不可用。", "Cannot restore the normal TM page: the current TM maintenance session is unavailable.");
            yield return new TmCleanerTextPair("恢复 TM 常规页失败：当前 TM 维护会话不可用。", "Restore normal TM page failed: current TM maintenance session is unavailable.");
            yield return new TmCleanerTextPair("已恢复 TM 常规页。", "Normal TM page restored.");
            yield return new TmCleanerTextPair("已清空 Studio 文本筛选并恢复 TM 常规页。", "Studio text filters cleared and normal TM page restored.");
            yield return new TmCleanerTextPair("恢复 TM 常规页失败：Studio 未接受清空筛选命令。", "Restore normal TM page failed: Studio did not accept the clear-filter command.");
            yield return new TmCleanerTextPair("恢复 TM 常规页失败：", "Restore normal TM page failed: ");
            // Short reason phrases. The fragment pass replaces them wherever they appear, for
            // example after one of the 原因 prefixes above.
            yield return new TmCleanerTextPair("维护会话为空", "maintenance session is empty");
            yield return new TmCleanerTextPair("用户已切换到新的卡片", "user switched to a different card");
            yield return new TmCleanerTextPair("已找到行但高亮失败", "row found but highlight failed");
            yield return new TmCleanerTextPair("没有可用于原生筛选的源文/译文", "no source/target text available for native filtering");
            yield return new TmCleanerTextPair("Studio 当前维护会话不支持文本筛选属性", "current Studio maintenance session does not support text filter properties");
            yield return new TmCleanerTextPair("Studio 当前维护会话不支持应用筛选", "current Studio maintenance session does not support applying filters");
            yield return new TmCleanerTextPair("原生文本筛选未精确命中目标 TU", "native text filtering did not hit the target TU exactly");
            yield return new TmCleanerTextPair("未知原因", "unknown reason");
            yield return new TmCleanerTextPair("查看/编辑详情", "View/Edit Details");
            yield return new TmCleanerTextPair("撤回至问题列表", "Return to Findings");
            yield return new TmCleanerTextPair("人工确认无误（标绿）", "Confirm Manually (mark green)");
            yield return new TmCleanerTextPair("定位至问题 TU", "Locate Finding TU");
            yield return new TmCleanerTextPair("采用建议（支持多选）", "Apply Suggestions (multi-select)");
            yield return new TmCleanerTextPair("加入删除（支持多选）", "Queue Delete (multi-select)");
            yield return new TmCleanerTextPair("忽略误报（支持多选）", "Ignore False Positives (multi-select)");
            yield return new TmCleanerTextPair("已在 TM 原生界面处理（支持多选）", "Handled in Native TM UI (multi-select)");
            yield return new TmCleanerTextPair("导出任务已提交：QA 审查报告，共 ", "Export task submitted: QA report, ");
            yield return new TmCleanerTextPair("导出完成：QA 审查报告 -> ", "Export completed: QA report -> ");
            yield return new TmCleanerTextPair("健康报告已生成：", "Health report generated: ");
            yield return new TmCleanerTextPair("健康报告生成失败：", "Health report generation failed: ");
            yield return new TmCleanerTextPair("导出失败：QA 审查报告，原因：", "Export failed: QA report, reason: ");
            yield return new TmCleanerTextPair("Revision History 为空。", "Revision History is empty.");
            yield return new TmCleanerTextPair("Revision History 导出未执行：没有记录。", "Revision History export was not run: no records.");
            yield return new TmCleanerTextPair("已取消 Revision History 导出。", "Revision History export canceled.");
            yield return new TmCleanerTextPair("Revision History 导出未执行：所选范围没有记录。", "Revision History export was not run: selected scope has no records.");
            yield return new TmCleanerTextPair("导出任务已提交：Revision History，范围=", "Export task submitted: Revision History, scope=");
            yield return new TmCleanerTextPair("导出完成：Revision History -> ", "Export completed: Revision History -> ");
            yield return new TmCleanerTextPair("导出失败：Revision History，原因：", "Export failed: Revision History, reason: ");
            yield return new TmCleanerTextPair("请选择 Revision History 导出范围：", "Choose Revision History export scope:");
            yield return new TmCleanerTextPair("是：整个 TM 的保存记录", "Yes: save history for the whole TM");
            // 否： followed by text is far longer than the single-character 否 entry. It is replaced
            // first, so the choice text is not turned into "No" plus leftovers.
            yield return new TmCleanerTextPair("否：当次检查/当前问题列表相关 TU 的保存记录", "No: save history for TUs related to this check/current findings");
            yield return new TmCleanerTextPair("取消：不导出", "Cancel: do not export");
            yield return new TmCleanerTextPair("当前问题列表", "Current Findings");
            yield return new TmCleanerTextPair("当次检查没有对应的 Revision History。", "This check has no matching Revision History.");
            // Shares its Chinese text with an earlier entry that has different English.
            // First-match order and stable sorting give both methods the earlier entry's English.
            yield return new TmCleanerTextPair("导出误报学习库", "Export False Positive Store");
            yield return new TmCleanerTextPair("导入误报学习库", "Import False Positive Store");
            yield return new TmCleanerTextPair("导出任务已提交：误报学习库。", "Export task submitted: false positive store.");
            yield return new TmCleanerTextPair("导出完成：误报学习库 -> ", "Export completed: false positive store -> ");
            yield return new TmCleanerTextPair("导出失败：误报学习库，原因：", "Export failed: false positive store, reason: ");
            yield return new TmCleanerTextPair("读取误报学习库失败：", "Reading false positive store failed: ");
            yield return new TmCleanerTextPair("已加入误报学习库。", "Added to false positive store.");
            yield return new TmCleanerTextPair("误报学习库已新增：TU ", "False positive store record added: TU ");
            yield return new TmCleanerTextPair("，规则=", ", rule=");
            yield return new TmCleanerTextPair("加入学习库失败：", "Add to learning store failed: ");
            yield return new TmCleanerTextPair("加入误报学习库失败：", "Add to false positive store failed: ");
            yield return new TmCleanerTextPair("请先选择一条学习记录。", "Select one learning record first.");
            yield return new TmCleanerTextPair("确定删除选中的误报学习记录？", "Delete the selected false-positive learning record?");
            yield return new TmCleanerTextPair("确定删除选中的学习记录？", "Delete the selected learning record?");
            yield return new TmCleanerTextPair("学习记录已删除。", "Learning record deleted.");
            yield return new TmCleanerTextPair("误报学习库已删除记录：ID ", "False positive store record deleted: ID ");
            yield return new TmCleanerTextPair("未找到要删除的学习记录。", "No learning record found to delete.");
            yield return new TmCleanerTextPair("删除学习记录失败：", "Delete learning record failed: ");
            yield return new TmCleanerTextPair("删除误报学习记录失败：", "Delete false positive learning record failed: ");
            yield return new TmCleanerTextPair("学习库导入完成：", "Learning store import completed: ");
            yield return new TmCleanerTextPair("误报学习库导入完成：", "False positive store import completed: ");
            yield return new TmCleanerTextPair("学习库导入失败：", "Learning store import failed: ");
            yield return new TmCleanerTextPair("误报学习库导入失败：", "False positive store import failed: ");
            yield return new TmCleanerTextPair("风格指南已新增。", "Style guide added.");
            yield return new TmCleanerTextPair("请先选择一条风格指南。", "Select one style guide first.");
            yield return new TmCleanerTextPair("风格指南已更新。", "Style guide updated.");
            yield return new TmCleanerTextPair("风格指南已启用。", "Style guide enabled.");
            yield return new TmCleanerTextPair("风格指南已停用。", "Style guide disabled.");
            yield return new TmCleanerTextPair("确定删除选中的风格指南？", "Delete the selected style guide?");
            yield return new TmCleanerTextPair("风格指南已删除。", "Style guide deleted.");
            yield return new TmCleanerTextPair("术语规则已新增。", "Term rule added.");
            yield return new TmCleanerTextPair("请先选择一条术语规则。", "Select one term rule first.");
            yield return new TmCleanerTextPair("术语规则已更新。", "Term rule updated.");
            yield return new TmCleanerTextPair("术语规则已启用。", "Term rule enabled.");
            yield return new TmCleanerTextPair("术语规则已停用。", "Term rule disabled.");
            yield return new TmCleanerTextPair("确定删除选中的术语规则？", "Delete the selected term rule?");
            yield return new TmCleanerTextPair("术语规则已删除。", "Term rule deleted.");
            yield return new TmCleanerTextPair("增量导入风格指南/术语库", "Incremental Import Style Guides/Termbase");
            yield return new TmCleanerTextPair("导出风格指南/术语库", "Export Style Guides/Termbase");
            yield return new TmCleanerTextPair("增量导入完成：风格指南新增 ", "Incremental import completed: style guides added ");
            yield return new TmCleanerTextPair("增量导入完成：", "Incremental import completed: ");
            yield return new TmCleanerTextPair("风格指南新增 ", "style guides added ");
            yield return new TmCleanerTextPair("、更新 ", ", updated ");
            yield return new TmCleanerTextPair("；术语新增 ", "; terms added ");
            yield return new TmCleanerTextPair("导出失败：", "Export failed: ");
            yield return new TmCleanerTextPair("增量导入失败：", "Incremental import failed: ");
            yield return new TmCleanerTextPair("风格/术语增量导入失败：", "Style/terms incremental import failed: ");
            yield return new TmCleanerTextPair("风格指南/术语库已导出。", "Style guides/termbase exported.");
            yield return new TmCleanerTextPair("风格/术语导出完成：", "Style/terms export completed: ");
            yield return new TmCleanerTextPair("风格/术语导出失败：", "Style/terms export failed: ");
            yield return new TmCleanerTextPair("新增风格指南", "Add Style Guide");
            yield return new TmCleanerTextPair("编辑风格指南", "Edit Style Guide");
            yield return new TmCleanerTextPair("新增术语规则", "Add Term Rule");
            yield return new TmCleanerTextPair("编辑术语规则", "Edit Term Rule");
            // Field labels with an ASCII colon and trailing space are longer than the bare labels
            // higher up. They are replaced first, keeping the colon and spacing in the English.
            yield return new TmCleanerTextPair("启用: ", "Enabled: ");
            yield return new TmCleanerTextPair("名称: ", "Name: ");
            yield return new TmCleanerTextPair("语言区域: ", "Locale: ");
            yield return new TmCleanerTextPair("领域: ", "Domain: ");
            yield return new TmCleanerTextPair("更新时间: ", "Updated: ");
            yield return new TmCleanerTextPair("创建时间: ", "Created: ");
            yield return new TmCleanerTextPair("TM来源: ", "TM Source: ");
            yield return new TmCleanerTextPair("内容:", "Content:");
            // One-character keys are among the shortest and are replaced last. Any 是 or 否 still
            // left in a message after longer keys have run becomes Yes or No.
            yield return new TmCleanerTextPair("是", "Yes");
            yield return new TmCleanerTextPair("否", "No");
            yield return new TmCleanerTextPair("源语术语: ", "Source Term: ");
            yield return new TmCleanerTextPair("必用译法: ", "Required Target: ");
            yield return new TmCleanerTextPair("禁用译法: ", "Forbidden Target: ");
            yield return new TmCleanerTextPair("备注: ", "Note: ");
            yield return new TmCleanerTextPair("确定", "OK");
            // The key ends at the equals sign so that a count appended after it passes through
            // unchanged.
            yield return new TmCleanerTextPair("发现已自动关闭：检测到当前可见 TU 的译文已在 TM 原生界面变更，数量=", "Findings auto-closed: detected changed targets in the native TM UI for currently visible TUs, count=");
        }

        /// <summary>
        /// Tests only the CJK Unified Ideographs block, U+4E00 to U+9FFF. Extension blocks,
        /// full-width forms and CJK punctuation count as non-Han, so such characters survive into
        /// English output. Null or empty input returns false.
        /// </summary>
        private static bool ContainsHan(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (var ch in value)
                if (ch >= 0x4E00 && ch <= 0x9FFF) return true;
            return false;
        }

        /// <summary>
        /// Called only when ideographs survive translation. It deletes them and tidies the spacing
        /// they leave behind.
        /// </summary>
        private static string RemoveHanFallback(string value)
        {
            var s = value ?? string.Empty;
            var builder = new StringBuilder();
            // Uses the same range as ContainsHan, so every character that ContainsHan detected is
            // removed and no other character is.
            foreach (var ch in s)
                if (ch < 0x4E00 || ch > 0x9FFF)
                    builder.Append(ch);

            // Each Replace runs once, not until nothing changes: "a   b" with three spaces becomes
            // "a  b" with two. The comma and colon fixes remove a space that stood before a
            // stripped word. Example: "TU 5 已定位" becomes "TU 5 " and is then trimmed to "TU 5".
            var cleaned = builder.ToString()
                .Replace("  ", " ")
                .Replace(" ,", ",")
                .Replace(" :", ":")
                .Trim();
            // When the whole message was untranslated Han text, the caller receives the fixed
            // label "System Messages" instead of an empty string.
            return string.IsNullOrWhiteSpace(cleaned) ? "System Messages" : cleaned;
        }

        /// <summary>
        /// Collapses any culture to two outcomes. A name beginning with "zh" in any case, such as
        /// "zh-TW" or " ZH-hk " after trimming, gives "zh-CN". Everything else, including the
        /// invariant culture's empty name, gives "en-US".
        /// </summary>
        private static string NormalizeCulture(string cultureName)
        {
            // Blank input defers to the CurrentUICulture of the calling thread, so the result
            // depends on the thread that constructs the localizer.
            var name = string.IsNullOrWhiteSpace(cultureName) ? CultureInfo.CurrentUICulture.Name : cultureName.Trim();
            return name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
        }

        /// <summary>
        /// A file counts only if it yields at least one entry. Missing, unreadable, invalid or
        /// empty JSON, including "{}" and a literal null, all lead to the built-in dictionary. File
        /// and fallback are never merged, so a key absent from a file does not borrow the
        /// fallback's text.
        /// </summary>
        private static Dictionary<string, string> LoadResources(string cultureName)
        {
            var filtered = TryLoadResourceFile(cultureName);
            if (filtered.Count > 0) return filtered;
            return BuildFallback(cultureName);
        }

        /// <summary>
        /// Never throws. An empty dictionary signals that no usable file was found.
        /// </summary>
        private static Dictionary<string, string> TryLoadResourceFile(string cultureName)
        {
            try
            {
                // The AppDomain base directory is the host application's folder, which need not be
                // the folder that holds this assembly. That is why a second location is tried.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Resolves to TmCleaner/Resources/tmcleaner.<culture>.json. The culture part is
                // always zh-CN or en-US, as callers pass normalized names.
                var path = Path.Combine(baseDir, "TmCleaner", "Resources", "tmcleaner." + cultureName + ".json");
                if (!File.Exists(path))
                {
                    // If GetDirectoryName returns null, the base directory is reused, and the
                    // second File.Exists check then looks at the same path again.
                    var asmDir = Path.GetDirectoryName(typeof(TmCleanerLocalizer).Assembly.Location) ?? baseDir;
                    path = Path.Combine(asmDir, "TmCleaner", "Resources", "tmcleaner." + cultureName + ".json");
                }
                // Returns an empty dictionary rather than null so LoadResources can test Count and
                // fall back.
                if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // File.ReadAllText decodes UTF-8 by default and honours a byte-order mark, so the
                // Chinese values must be stored in a Unicode encoding to load correctly.
                var json = File.ReadAllText(path);
                // The deserialized dictionary uses the default, case-sensitive comparer, unlike
                // the empty and fallback dictionaries. Get looks up exact enum names, so both
                // behave the same for it. Values may be null, and Get treats null or whitespace
                // values as missing in the first lookup.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Any I/O, access or JSON error is swallowed and reported as an empty result,
                // which LoadResources turns into the built-in fallback.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Covers only some of the keys. A TmCleanerTextKey that is neither listed here nor present
        /// in any loaded JSON file comes back from Get as its enum name. Any culture other than
        /// zh-CN gets the English text.
        /// </summary>
        private static Dictionary<string, string> BuildFallback(string cultureName)
        {
            // The comparer ignores case, so lookups here succeed even when a key name differs from
            // the enum name only in letter case.
            var zh = string.Equals(cultureName, "zh-CN", StringComparison.OrdinalIgnoreCase);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [TmCleanerTextKey.Findings.ToString()] = zh ? "问题" : "Findings",
                [TmCleanerTextKey.PendingList.ToString()] = zh ? "保存清单" : "Pending List",
                [TmCleanerTextKey.PendingWritebackList.ToString()] = zh ? "待写回清单" : "Pending Writeback List",
                [TmCleanerTextKey.RevisionHistory.ToString()] = zh ? "修订记录" : "Revision History",
                [TmCleanerTextKey.Writeback.ToString()] = zh ? "写回" : "Writeback",
                [TmCleanerTextKey.FalsePositiveStore.ToString()] = zh ? "误报学习库" : "False Positive Store",
                [TmCleanerTextKey.FullTm.ToString()] = zh ? "整库" : "Full TM",
                [TmCleanerTextKey.TranslationUnit.ToString()] = zh ? "翻译单元" : "Translation Unit",
                [TmCleanerTextKey.Source.ToString()] = zh ? "源文" : "Source",
                [TmCleanerTextKey.Target.ToString()] = zh ? "译文" : "Target",
                [TmCleanerTextKey.ReasonAndSuggestion.ToString()] = zh ? "原因和建议" : "Reason and Suggestion",
                [TmCleanerTextKey.TargetVsSuggestion.ToString()] = zh ? "译文和建议对比" : "Target vs Suggestion",
                [TmCleanerTextKey.SaveToTm.ToString()] = zh ? "保存到TM" : "Save to TM",
                [TmCleanerTextKey.WritebackPreview.ToString()] = zh ? "写回预览" : "Writeback Preview",
                [TmCleanerTextKey.HealthReport.ToString()] = zh ? "健康报告" : "Health Report",
                [TmCleanerTextKey.LearningStore.ToString()] = zh ? "学习库" : "Learning Store",
                [TmCleanerTextKey.ReviewCurrentScope.ToString()] = zh ? "审校当前范围" : "Review Current Scope",
                [TmCleanerTextKey.ReviewFullTm.ToString()] = zh ? "审校整库" : "Review Full TM",
                [TmCleanerTextKey.LocalQaCurrentScope.ToString()] = zh ? "本地QA当前范围" : "Local QA Current Scope",
                [TmCleanerTextKey.LocalQaFullTm.ToString()] = zh ? "本地QA整库" : "Local QA Full TM",
                [TmCleanerTextKey.LocalRecheckPending.ToString()] = zh ? "本地复查保存清单" : "Local Recheck Pending",
                [TmCleanerTextKey.LlmRecheckPending.ToString()] = zh ? "LLM复查保存清单" : "LLM Recheck Pending",
                [TmCleanerTextKey.QueueDelete.ToString()] = zh ? "加入删除" : "Queue Delete",
                [TmCleanerTextKey.ApplySuggestion.ToString()] = zh ? "采用建议" : "Apply Suggestion",
                [TmCleanerTextKey.IgnoreFalsePositive.ToString()] = zh ? "忽略误报" : "Ignore False Positive",
                [TmCleanerTextKey.RestoreTmPage.ToString()] = zh ? "恢复TM常规页" : "Restore TM Page"
            };
        }

        private static void LogMissingKey(string key, string cultureName)
        {
            try
            {
            }
            catch { }
        }
    }
}
