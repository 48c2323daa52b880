/*
 * Runs a list of local QA checks over one translation unit and turns what each check reports into
 * findings marked with the origin "LocalQA". Inspect first replaces null members of the context
 * with empty values. It then calls each rule in list order, turns a rule that throws into a
 * low-severity "RuleError" result, and fills a missing rule id or category from the rule itself.
 * It drops results that repeat a TU, rule and evidence key, and builds each finding with a hashed
 * key. Most rules extract tokens from both sides through TmCleanerLocalQaTextAnalyzer and report
 * when the two collections disagree; others check terminology from a config store, native tags,
 * punctuation and bracket structure. Each rule's reason text is chosen between Chinese and English
 * by Configuration.UseChineseReasons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure
{
    /// <summary>
    /// Holds an ordered, read-only list of rules; one instance can inspect many units, because
    /// Inspect keeps its per-call state (findings, dedup set) in locals.
    /// </summary>
    public sealed class TmCleanerRuleEngine
    {
        /// <summary>
        /// Rules run in this order, and the order decides which of two results with the same TU,
        /// rule id and evidence key survives deduplication: the first one wins.
        /// </summary>
        private readonly IReadOnlyList<ITmCleanerRule> _rules;

        /// <summary>
        /// Uses the seventeen built-in rules from CreateDefaultRules, so a default engine also
        /// builds a TmCleanerGuideTermConfigStore for the terminology rule.
        /// </summary>
        public TmCleanerRuleEngine()
            : this(CreateDefaultRules())
        {
        }

        /// <summary>
        /// A null sequence gives an engine with no rules, whose Inspect returns an empty list; null
        /// entries are filtered out here so the loop in Inspect never has to check for them.
        /// </summary>
        public TmCleanerRuleEngine(IEnumerable<ITmCleanerRule> rules)
        {
            // ToList copies the sequence once, so later changes to the caller's collection do not
            // affect which rules run.
            _rules = rules == null ? new List<ITmCleanerRule>() : rules.Where(x => x != null).ToList();
        }

        /// <summary>
        /// Returns the findings for one unit, possibly empty; it never returns null and, apart from
        /// rules that throw, is not interrupted by a failing rule.
        /// </summary>
        public IReadOnlyList<TmCleanerFinding> Inspect(TmCleanerRuleContext context)
        {
            // Every rule below reads context members such as Source and Target without null
            // checks, so this normalization must happen before the first rule runs.
            var normalizedContext = NormalizeContext(context);
            var findings = new List<TmCleanerFinding>();
            // Keys are compared ignoring case, so evidence keys differing only in letter case
            // count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rule in _rules)
            {
                // The try/catch isolates each rule: an exception in one rule becomes a single
                // low-severity result and the loop goes on with the next rule.
                IReadOnlyList<TmCleanerRuleResult> results;
                try
                {
                    results = rule.Inspect(normalizedContext);
                }
                catch (Exception ex)
                {
                    // The error result uses the fixed evidence key "RuleError", so at most one
                    // error finding per rule id survives deduplication in a call, and it keeps the
                    // exception message as evidence.
                    results = new[]
                    {
                        new TmCleanerRuleResult
                        {
                            RuleId = rule.RuleId,
                            Category = rule.Category,
                            Severity = TmCleanerFindingSeverity.Low,
                            EvidenceKey = "RuleError",
                            Evidence = ex.Message,
                            Reason = IsChinese(normalizedContext)
                                ? "规则执行失败，已跳过该规则。"
                                : "The rule failed and was skipped.",
                            Suggestion = normalizedContext.Target,
                            RequiresHumanReview = true
                        }
                    };
                }

                // A rule returning null is treated like one returning no results.
                foreach (var result in results ?? new List<TmCleanerRuleResult>())
                {
                    if (result == null)
                    {
                        continue;
                    }

                    // A result may override the rule's id or category; blank values fall back to
                    // those of the rule that produced it.
                    var ruleId = string.IsNullOrWhiteSpace(result.RuleId) ? rule.RuleId : result.RuleId;
                    // The chosen category is passed to TmCleanerFindingCategoryNormalizer together
                    // with the rule id and the literal "LocalQA", and its return value is what the
                    // finding stores.
                    var category = TmCleanerFindingCategoryNormalizer.Normalize(
                        string.IsNullOrWhiteSpace(result.Category) ? rule.Category : result.Category,
                        ruleId,
                        "LocalQA");
                    // The dedup key prefers EvidenceKey and falls back to Evidence, then to the
                    // empty string; so two results with blank keys and equal evidence text are
                    // collapsed into one.
                    var evidenceKey = !string.IsNullOrWhiteSpace(result.EvidenceKey)
                        ? result.EvidenceKey
                        : result.Evidence ?? string.Empty;
                    // Example: a rule returning two results that both carry the evidence key
                    // "double-space" for TU "42" produces the key
                    // "42|PunctuationConsistency|double-space" twice, and only the first is kept.
                    var uniqueKey = normalizedContext.TuId + "|" + ruleId + "|" + evidenceKey;
                    if (!seen.Add(uniqueKey))
                    {
                        continue;
                    }

                    // Every finding starts as Open and New; source, target, cultures and field
                    // JSON come from the normalized context, not from the rule result.
                    findings.Add(new TmCleanerFinding
                    {
                        FindingKey = "LocalQA|" + ruleId + "|" + (normalizedContext.TuId ?? string.Empty) + "|" + StableHash(evidenceKey),
                        TuId = normalizedContext.TuId,
                        TuGuid = normalizedContext.TuGuid,
                        Origin = "LocalQA",
                        RuleId = ruleId,
                        Category = category,
                        Severity = result.Severity,
                        AnalysisSummary = result.AnalysisSummary ?? string.Empty,
                        Source = normalizedContext.Source,
                        Target = normalizedContext.Target,
                        SourceCulture = normalizedContext.SourceCulture,
                        TargetCulture = normalizedContext.TargetCulture,
                        Reason = result.Reason ?? string.Empty,
                        Suggestion = result.Suggestion ?? normalizedContext.Target,
                        Evidence = result.Evidence ?? string.Empty,
                        EvidenceItems = result.EvidenceItems ?? new List<TmCleanerEvidenceItem>(),
                        HighlightSpans = result.HighlightSpans ?? new List<TmCleanerFindingSpan>(),
                        FieldValuesJson = normalizedContext.FieldValuesJson,
                        Status = TmCleanerFindingStatus.Open,
                        ReviewStatus = TmCleanerReviewStatus.New
                    });
                }
            }

            return findings;
        }

        /// <summary>
        /// Returns a fresh array on each call, so each engine built from it gets its own rule
        /// instances.
        /// </summary>
        public static IReadOnlyList<ITmCleanerRule> CreateDefaultRules()
        {
            return new ITmCleanerRule[]
            {
                new EmptyTargetRule(),
                new SourceEqualsTargetRule(),
                new NumberConsistencyRule(),
                new DateConsistencyRule(),
                new OperatorConsistencyRule(),
                new CurrencyAmountConsistencyRule(),
                new UnitConsistencyRule(),
                new UrlEmailConsistencyRule(),
                new FilePathRule(),
                new VariablePlaceholderRule(),
                new TagConsistencyRule(),
                new TerminologyRule(new TmCleanerGuideTermConfigStore()),
                new CaseConsistencyRule(),
                new PunctuationRule(),
                new LanguageAwareBracketRule(),
                new DrugDoseRule(),
                new RegulationNumberRule()
            };
        }

        /// <summary>
        /// Works on the caller's object when one is given, so the caller's context has its null
        /// members replaced after Inspect; only a null context gets a new instance.
        /// </summary>
        private static TmCleanerRuleContext NormalizeContext(TmCleanerRuleContext context)
        {
            var value = context ?? new TmCleanerRuleContext();
            value.TuId = value.TuId ?? string.Empty;
            value.TuGuid = value.TuGuid ?? string.Empty;
            value.Source = value.Source ?? string.Empty;
            value.Target = value.Target ?? string.Empty;
            value.SourceRawText = value.SourceRawText ?? string.Empty;
            value.TargetRawText = value.TargetRawText ?? string.Empty;
            value.SourcePlainText = value.SourcePlainText ?? string.Empty;
            value.TargetPlainText = value.TargetPlainText ?? string.Empty;
            value.SourceCulture = value.SourceCulture ?? string.Empty;
            value.TargetCulture = value.TargetCulture ?? string.Empty;
            value.FieldValuesJson = value.FieldValuesJson ?? string.Empty;
            value.SourceTagMarkers = value.SourceTagMarkers ?? new List<string>();
            value.TargetTagMarkers = value.TargetTagMarkers ?? new List<string>();
            value.SourceTagContextJson = value.SourceTagContextJson ?? string.Empty;
            value.TargetTagContextJson = value.TargetTagContextJson ?? string.Empty;
            value.Configuration = value.Configuration ?? new TmCleanerRuleConfiguration();
            return value;
        }

        /// <summary>
        /// Null-tolerant so it can be called before or without normalization; any missing piece
        /// means English reasons.
        /// </summary>
        private static bool IsChinese(TmCleanerRuleContext context)
        {
            return context != null
                && context.Configuration != null
                && context.Configuration.UseChineseReasons;
        }

        /// <summary>
        /// Hashes with the polynomial h = h * 31 + char starting from 17, wrapping on overflow, and
        /// returns the absolute value as an invariant-culture decimal string. Example: "ab" gives
        /// 17*31+97 = 624, then 624*31+98 = 19442, so "19442". The result depends only on the
        /// UTF-16 code units, not on process or runtime hash seeding.
        /// </summary>
        internal static string StableHash(string value)
        {
            unchecked
            {
                int hash = 17;
                string safeValue = value ?? string.Empty;
                for (int i = 0; i < safeValue.Length; i++)
                {
                    hash = (hash * 31) + safeValue[i];
                }
                return Math.Abs(hash).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Base class for the built-in rules: stores id, category and default severity, and
        /// supplies helpers for building results and for comparing and formatting token lists.
        /// </summary>
        private abstract class RuleBase : ITmCleanerRule
        {
            protected RuleBase(string ruleId, string category, TmCleanerFindingSeverity severity)
            {
                RuleId = ruleId;
                Category = category;
                DefaultSeverity = severity;
            }

            public string RuleId { get; private set; }

            public string Category { get; private set; }

            public TmCleanerFindingSeverity DefaultSeverity { get; private set; }

            public abstract IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context);

            /// <summary>
            /// Builds a result from this rule's id and category; the severity argument overrides
            /// the default, the evidence key falls back to the evidence text, and the suggestion
            /// falls back to the context's target.
            /// </summary>
            protected TmCleanerRuleResult Finding(
                TmCleanerRuleContext context,
                string evidenceKey,
                string evidence,
                string zhReason,
                string enReason,
                string suggestion = null,
                TmCleanerFindingSeverity? severity = null,
                bool humanReview = true)
            {
                return new TmCleanerRuleResult
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = severity ?? DefaultSeverity,
                    AnalysisSummary = BuildFallbackSummary(evidence),
                    EvidenceKey = evidenceKey ?? evidence ?? string.Empty,
                    Evidence = evidence ?? string.Empty,
                    Reason = IsChinese(context) ? zhReason : enReason,
                    Suggestion = suggestion ?? (context == null ? string.Empty : context.Target ?? string.Empty),
                    RequiresHumanReview = humanReview
                };
            }

            /// <summary>
            /// Trims values, drops blank ones, removes case-insensitive duplicates keeping the
            /// first spelling, and sorts case-insensitively. Example: [" mg", "MG", "kg"] becomes
            /// "kg, mg"; an empty or null list becomes "(none)".
            /// </summary>
            protected static string FormatValues(IEnumerable<string> values)
            {
                var text = (values ?? Enumerable.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return text.Count == 0 ? "(none)" : string.Join(", ", text);
            }

            /// <summary>
            /// Runs the pattern over the text returned by QACore.RemoveTagMarkers and returns
            /// distinct, sorted, trimmed, non-empty matches; matching ignores case unless other
            /// options are passed.
            /// </summary>
            protected static List<string> ExtractByRegex(string text, string pattern, RegexOptions options = RegexOptions.IgnoreCase)
            {
                return Regex.Matches(QACore.RemoveTagMarkers(text ?? string.Empty), pattern, options)
                    .Cast<Match>()
                    .Where(x => x.Success)
                    .Select(x => x.Value.Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>
            /// Compares as sets, so counts and order are ignored and blank entries do not count;
            /// with the default comparer "ML" and "ml" are equal. Two null or empty lists compare
            /// equal.
            /// </summary>
            protected static bool SameSet(IReadOnlyList<string> left, IReadOnlyList<string> right, IEqualityComparer<string> comparer = null)
            {
                var effectiveComparer = comparer ?? StringComparer.OrdinalIgnoreCase;
                var leftSet = new HashSet<string>((left ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), effectiveComparer);
                var rightSet = new HashSet<string>((right ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), effectiveComparer);
                return leftSet.SetEquals(rightSet);
            }

            /// <summary>
            /// Example: label "numbers" with source [10, 20] and target [10] gives "numbers |
            /// source=[10, 20] target=[10]".
            /// </summary>
            protected static string DifferenceEvidence(string label, IReadOnlyList<string> source, IReadOnlyList<string> target)
            {
                return label + " | source=[" + FormatValues(source) + "] target=[" + FormatValues(target) + "]";
            }

            /// <summary>
            /// Delegates to TmCleanerDiagnosticFactory.BuildOccurrenceMismatch with this rule's id,
            /// category and severity (the default unless overridden), passing both token lists so
            /// per-token evidence can be built there.
            /// </summary>
            protected TmCleanerRuleResult OccurrenceFinding(
                TmCleanerRuleContext context,
                string label,
                IReadOnlyList<TmCleanerTokenOccurrence> source,
                IReadOnlyList<TmCleanerTokenOccurrence> target,
                string zhReason,
                string enReason,
                TmCleanerFindingSeverity? severity = null)
            {
                return TmCleanerDiagnosticFactory.BuildOccurrenceMismatch(
                    context,
                    RuleId,
                    Category,
                    severity ?? DefaultSeverity,
                    label,
                    source,
                    target,
                    zhReason,
                    enReason);
            }

            /// <summary>
            /// Collapses every run of whitespace to one space and trims, after the text has passed
            /// through QACore.RemoveTagMarkers; "  Save\t\nFile " becomes "Save File".
            /// </summary>
            protected static string NormalizePlainText(string value)
            {
                return Regex.Replace(QACore.RemoveTagMarkers(value ?? string.Empty), @"\s+", " ").Trim();
            }

            /// <summary>
            /// The summary is the trimmed evidence cut to its first 120 characters, or empty when
            /// the evidence is blank.
            /// </summary>
            private static string BuildFallbackSummary(string evidence)
            {
                var text = (evidence ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    return string.Empty;
                }
                return text.Length <= 120 ? text : text.Substring(0, 120);
            }

            /// <summary>
            /// Decides whether a segment is text that needs translating, so that identical source
            /// and target is worth reporting. The checks run in order and the first match decides.
            /// </summary>
            protected static bool LooksTranslatable(string value)
            {
                var text = NormalizePlainText(value);
                // Anything shorter than three characters after normalization, such as "OK" or
                // "ID", counts as not translatable.
                if (text.Length < 3)
                {
                    return false;
                }
                // A segment that is exactly one of these abbreviations, in any case, is left as
                // is.
                if (Regex.IsMatch(text, @"^(?:N/?A|NA|OK|ID|SKU|URL|API|USB|CPU|GPU|PDF|HTML|XML|JSON|SQL)$", RegexOptions.IgnoreCase))
                {
                    return false;
                }
                // URLs starting with http or https, and strings that start with a digit and
                // contain only digits, spaces and number punctuation such as "12.5 %" or "10/20",
                // count as not translatable.
                if (Regex.IsMatch(text, @"^(?:https?://|\d+[\d\s.,:/%+-]*$)", RegexOptions.IgnoreCase))
                {
                    return false;
                }

                // The profile is resolved from the text alone, with an empty culture.
                var profile = TmCleanerLanguageProfileResolver.Resolve(string.Empty, text);
                // Latin text made only of letters, digits, spaces and ordinary punctuation is
                // ordinary prose, so for such text source==target is reported.
                if (profile.IsLatin && !profile.IsCjk && Regex.IsMatch(text, @"^[\p{L}\p{N}\s.,;:!?()'’\""/\-–—&%]+$"))
                {
                    return true;
                }

                // Any other text counts as translatable if it contains at least one letter; pure
                // symbols such as "*** ---" do not.
                return Regex.IsMatch(text, @"\p{L}");
            }
        }

        /// <summary>
        /// Reports a high-severity finding when the target is null, empty or only whitespace.
        /// </summary>
        private sealed class EmptyTargetRule : RuleBase
        {
            public EmptyTargetRule()
                : base("EmptyTarget", "Completeness", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                if (!string.IsNullOrWhiteSpace(context.Target))
                {
                    return new List<TmCleanerRuleResult>();
                }

                return new[]
                {
                    Finding(
                        context,
                        "empty-target",
                        "target is empty",
                        "交付硬伤：译文为空。请补译后再写回 TM；本地规则不会自动生成替代译文。",
                        "Delivery risk: the target is empty. Add a translation before writing back to the TM; local QA does not auto-generate a replacement.")
                };
            }
        }

        /// <summary>
        /// Reports a high-severity finding when source and target are the same text and the source
        /// looks translatable.
        /// </summary>
        private sealed class SourceEqualsTargetRule : RuleBase
        {
            public SourceEqualsTargetRule()
                : base("SourceEqualsTarget", "Completeness", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                // Both sides are normalized first, so differences only in whitespace or tag
                // markers do not hide the match.
                var source = NormalizePlainText(context.Source);
                var target = NormalizePlainText(context.Target);
                if (source.Length == 0 || target.Length == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }
                // The comparison ignores case: "Save  File" and "save file" both normalize to the
                // same letters, and since "Save File" passes LooksTranslatable the rule reports
                // them.
                if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase) || !LooksTranslatable(source))
                {
                    return new List<TmCleanerRuleResult>();
                }

                return new[]
                {
                    Finding(
                        context,
                        "source-equals-target",
                        "source and target are identical",
                        "交付风险：源文和译文相同，疑似未翻译或旧 TM 误写。若这是品牌名、代码或故意保留文本，可忽略；否则请补译或删除该 TU。",
                        "Delivery risk: source and target are identical, which may indicate an untranslated or polluted TM entry. Ignore it only for intentional brand/code text; otherwise translate or remove the TU.")
                };
            }
        }

        /// <summary>
        /// Compares the numbers extracted from source and target and reports only when both
        /// equality tests below fail.
        /// </summary>
        private sealed class NumberConsistencyRule : RuleBase
        {
            public NumberConsistencyRule()
                : base("NumberMismatch", "Numbers", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var sourceNumbers = TmCleanerLocalQaTextAnalyzer.ExtractNumbers(context.Source);
                var targetNumbers = TmCleanerLocalQaTextAnalyzer.ExtractNumbers(context.Target);
                // Two chances to accept the pair: equal normalized multisets from the analyzer, or
                // QACore.HaveSameComparableNumberSet on the raw texts. Either one is enough to
                // suppress the finding.
                if (TmCleanerDiagnosticFactory.SameNormalizedMultiset(sourceNumbers, targetNumbers))
                {
                    return new List<TmCleanerRuleResult>();
                }
                if (QACore.HaveSameComparableNumberSet(context.Source, context.Target))
                {
                    return new List<TmCleanerRuleResult>();
                }

                // The evidence lists normalized values, not the text as written, so it shows what
                // the comparison saw.
                var evidence = DifferenceEvidence("numbers",
                    sourceNumbers.Select(x => x.NormalizedValue).ToList(),
                    targetNumbers.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "numbers",
                        sourceNumbers,
                        targetNumbers,
                        "交付硬伤：数字不一致，可能影响价格、剂量、日期、版本号或数量。请按源文逐项核对。证据：" + evidence,
                        "Delivery risk: numbers differ and may affect price, dosage, date, version, or quantity. Verify each item against the source. Evidence: " + evidence)
                };
            }
        }

        /// <summary>
        /// Compares dates extracted from both sides, but only when each side has at least one date.
        /// </summary>
        private sealed class DateConsistencyRule : RuleBase
        {
            public DateConsistencyRule()
                : base("DateMismatch", "Dates", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var sourceDates = TmCleanerLocalQaTextAnalyzer.ExtractDates(context.Source);
                var targetDates = TmCleanerLocalQaTextAnalyzer.ExtractDates(context.Target);
                // A date present on only one side produces no date finding from this rule.
                if (sourceDates.Count == 0 || targetDates.Count == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }
                // Three tests in order (equal multisets, equal sets, QACore's comparable date
                // sets); passing any of them means no finding, so a date repeated a different
                // number of times is accepted.
                if (TmCleanerDiagnosticFactory.SameNormalizedMultiset(sourceDates, targetDates))
                {
                    return new List<TmCleanerRuleResult>();
                }
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(sourceDates, targetDates) || QACore.HaveSameComparableDateSet(context.Source, context.Target))
                {
                    return new List<TmCleanerRuleResult>();
                }

                var evidence = DifferenceEvidence("dates",
                    sourceDates.Select(x => x.NormalizedValue).ToList(),
                    targetDates.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "dates",
                        sourceDates,
                        targetDates,
                        "交付硬伤：日期不一致，可能导致时间线、法规节点或版本记录错误。请核对是否漏译、错译或格式转换错误。证据：" + evidence,
                        "Delivery risk: dates differ and may break timelines, regulatory milestones, or version history. Check for omissions, mistranslations, or formatting conversion errors. Evidence: " + evidence)
                };
            }
        }

        /// <summary>
        /// Compares comparison operators extracted from each side, counting how often each occurs.
        /// </summary>
        private sealed class OperatorConsistencyRule : RuleBase
        {
            public OperatorConsistencyRule()
                : base("OperatorConsistency", "Numbers", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var source = TmCleanerLocalQaTextAnalyzer.ExtractOperators(context.Source);
                var target = TmCleanerLocalQaTextAnalyzer.ExtractOperators(context.Target);
                if (source.Count == 0 && target.Count == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }
                // A multiset comparison, so source "a < b < c" against target "a < b" differs
                // because the operator count drops from two to one.
                if (TmCleanerDiagnosticFactory.SameNormalizedMultiset(source, target))
                {
                    return new List<TmCleanerRuleResult>();
                }
                var evidence = DifferenceEvidence("operators",
                    source.Select(x => x.NormalizedValue).ToList(),
                    target.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "operators",
                        source,
                        target,
                        "交付硬伤：比较符号不一致，例如 <、>、<=、>= 或 = 被遗漏或反向。请优先核对技术规格、医学阈值和合规条件。证据：" + evidence,
                        "Delivery risk: comparison operators differ, such as <, >, <=, >=, or =. Prioritize technical specs, medical thresholds, and compliance conditions. Evidence: " + evidence)
                };
            }
        }

        /// <summary>
        /// Compares currency amounts extracted from both sides as sets, so an amount repeated once
        /// or twice is treated the same.
        /// </summary>
        private sealed class CurrencyAmountConsistencyRule : RuleBase
        {
            public CurrencyAmountConsistencyRule()
                : base("CurrencyAmountConsistency", "Numbers", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var source = TmCleanerLocalQaTextAnalyzer.ExtractCurrencyAmounts(context.Source);
                var target = TmCleanerLocalQaTextAnalyzer.ExtractCurrencyAmounts(context.Target);
                // No currency on either side means nothing to check.
                if (source.Count == 0 && target.Count == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(source, target))
                {
                    return new List<TmCleanerRuleResult>();
                }
                var evidence = DifferenceEvidence("currency",
                    source.Select(x => x.NormalizedValue).ToList(),
                    target.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "currency",
                        source,
                        target,
                        "交付硬伤：金额或币种不一致。请核对价格、费用、报销、合同金额或套餐价格是否被误改。证据：" + evidence,
                        "Delivery risk: currency amount or currency code differs. Verify prices, fees, reimbursement, contract values, or plan prices. Evidence: " + evidence)
                };
            }
        }

        /// <summary>
        /// Compares unit tokens from TmCleanerLocalQaTextAnalyzer.ExtractUnits as sets; a differing
        /// set yields one medium-severity finding.
        /// </summary>
        private sealed class UnitConsistencyRule : RuleBase
        {
            public UnitConsistencyRule()
                : base("UnitConsistency", "Units", TmCleanerFindingSeverity.Medium)
            {
            }

            private const string UnitPattern = @"(?<![A-Za-z])(?:mg/kg|mg/mL|U/L|IU|mmHg|kg|mg|g|ug|mL|ml|L|cm|mm|m|h|sec|min|%|°C|℃)(?![A-Za-z])";

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var source = TmCleanerLocalQaTextAnalyzer.ExtractUnits(context.Source);
                var target = TmCleanerLocalQaTextAnalyzer.ExtractUnits(context.Target);
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(source, target))
                {
                    return new List<TmCleanerRuleResult>();
                }

                var evidence = DifferenceEvidence("units",
                    source.Select(x => x.NormalizedValue).ToList(),
                    target.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "units",
                        source,
                        target,
                        "交付风险：单位不一致，可能导致剂量、规格、尺寸或时间条件错误。请确认是否做了正确单位转换。证据：" + evidence,
                        "Delivery risk: units differ and may affect dosage, specification, dimensions, or timing conditions. Confirm whether an intentional unit conversion was made. Evidence: " + evidence)
                };
            }

            private static List<string> NormalizeUnits(IEnumerable<string> values)
            {
                return (values ?? Enumerable.Empty<string>())
                    .Select(x => (x ?? string.Empty).Trim().Replace("℃", "°C"))
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Checks URLs and email addresses independently, so it can return zero, one or two results
        /// for the same unit.
        /// </summary>
        private sealed class UrlEmailConsistencyRule : RuleBase
        {
            public UrlEmailConsistencyRule()
                : base("UrlEmailConsistency", "ProtectedText", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var results = new List<TmCleanerRuleResult>();
                var sourceUrls = TmCleanerLocalQaTextAnalyzer.ExtractUrls(context.Source);
                var targetUrls = TmCleanerLocalQaTextAnalyzer.ExtractUrls(context.Target);
                // The URL and email comparisons use SameNormalizedSet, so order and repetition are
                // ignored.
                if (!TmCleanerDiagnosticFactory.SameNormalizedSet(sourceUrls, targetUrls))
                {
                    var evidence = DifferenceEvidence("urls",
                        sourceUrls.Select(x => x.NormalizedValue).ToList(),
                        targetUrls.Select(x => x.NormalizedValue).ToList());
                    results.Add(OccurrenceFinding(
                        context,
                        "urls",
                        sourceUrls,
                        targetUrls,
                        "交付硬伤：URL 链接不一致。请确认链接是否遗漏、截断或替换错误。证据：" + evidence,
                        "Delivery risk: URL links differ. Check whether a link was omitted, truncated, or replaced incorrectly. Evidence: " + evidence));
                }

                var sourceEmails = TmCleanerLocalQaTextAnalyzer.ExtractEmails(context.Source);
                var targetEmails = TmCleanerLocalQaTextAnalyzer.ExtractEmails(context.Target);
                if (!TmCleanerDiagnosticFactory.SameNormalizedSet(sourceEmails, targetEmails))
                {
                    var evidence = DifferenceEvidence("emails",
                        sourceEmails.Select(x => x.NormalizedValue).ToList(),
                        targetEmails.Select(x => x.NormalizedValue).ToList());
                    results.Add(OccurrenceFinding(
                        context,
                        "emails",
                        sourceEmails,
                        targetEmails,
                        "交付硬伤：邮箱地址不一致。请确认客户支持邮箱、联系人或系统通知地址没有被误改。证据：" + evidence,
                        "Delivery risk: email addresses differ. Check support emails, contacts, or system notification addresses. Evidence: " + evidence));
                }

                return results;
            }
        }

        /// <summary>
        /// Compares file paths from both sides as sets and reports a medium-severity finding when
        /// they differ.
        /// </summary>
        private sealed class FilePathRule : RuleBase
        {
            public FilePathRule()
                : base("FilePathMismatch", "Paths", TmCleanerFindingSeverity.Medium)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var source = TmCleanerLocalQaTextAnalyzer.ExtractFilePaths(context.Source);
                var target = TmCleanerLocalQaTextAnalyzer.ExtractFilePaths(context.Target);
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(source, target))
                {
                    return new List<TmCleanerRuleResult>();
                }
                var evidence = DifferenceEvidence("paths",
                    source.Select(x => x.NormalizedValue).ToList(),
                    target.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "paths",
                        source,
                        target,
                        "交付风险：文件路径不一致。请确认安装路径、日志路径、包路径或调试路径没有被翻译或误删。证据：" + evidence,
                        "Delivery risk: file paths differ. Check install paths, log paths, package paths, or debug paths were not translated or removed. Evidence: " + evidence)
                };
            }
        }

        /// <summary>
        /// Compares placeholders extracted from both sides as sets and reports a high-severity
        /// finding on any difference.
        /// </summary>
        private sealed class VariablePlaceholderRule : RuleBase
        {
            public VariablePlaceholderRule()
                : base("VariablePlaceholderConsistency", "Variables", TmCleanerFindingSeverity.High)
            {
            }

            private const string PlaceholderPattern = @"(\{\{[^{}]+\}\}|\{[A-Za-z0-9_]+\}|\{[0-9]+\}|%[0-9.]*[sdif]|%\([A-Za-z0-9_]+\)[sdif]|\$\{?[A-Za-z_][A-Za-z0-9_]*\}?|\[[A-Z][A-Z0-9_]+\])";

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var source = TmCleanerLocalQaTextAnalyzer.ExtractPlaceholders(context.Source);
                var target = TmCleanerLocalQaTextAnalyzer.ExtractPlaceholders(context.Target);
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(source, target))
                {
                    return new List<TmCleanerRuleResult>();
                }
                var evidence = DifferenceEvidence("placeholders",
                    source.Select(x => x.NormalizedValue).ToList(),
                    target.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "placeholders",
                        source,
                        target,
                        "交付硬伤：变量或占位符不一致，可能导致软件界面、通知模板或代码片段运行错误。请保持占位符原样。证据：" + evidence,
                        "Delivery risk: variables or placeholders differ and may break UI strings, notification templates, or code snippets. Keep placeholders unchanged. Evidence: " + evidence)
                };
            }
        }

        /// <summary>
        /// Compares the sequence of native tag markers between source and target; order matters
        /// here, unlike the set-based rules.
        /// </summary>
        private sealed class TagConsistencyRule : RuleBase
        {
            public TagConsistencyRule()
                : base("TagConsistency", "Tags", TmCleanerFindingSeverity.High)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                // Markers captured with the context are preferred, and the text is parsed only
                // when none were captured.
                var sourceMarkers = ResolveNativeMarkers(context.SourceTagMarkers, context.Source);
                var targetMarkers = ResolveNativeMarkers(context.TargetTagMarkers, context.Target);
                var sourceSignature = TmCleanerNativeTagTextService.BuildQaTagSignature(sourceMarkers);
                var targetSignature = TmCleanerNativeTagTextService.BuildQaTagSignature(targetMarkers);
                // Signatures are compared element by element with ordinal comparison, so the same
                // tags in a different order count as a mismatch.
                if (sourceSignature.SequenceEqual(targetSignature, StringComparer.Ordinal))
                {
                    return new List<TmCleanerRuleResult>();
                }

                // The full signature difference becomes the evidence key, so different mismatches
                // in one unit stay distinct after deduplication, while the visible evidence shows
                // only the tag counts.
                var evidence = DifferenceEvidence("native tag signature", sourceSignature, targetSignature);
                var tagCountEvidence = "sourceTagCount=" + sourceMarkers.Count.ToString(CultureInfo.InvariantCulture) +
                               "; targetTagCount=" + targetMarkers.Count.ToString(CultureInfo.InvariantCulture) +
                               "; native tag markers are protected and omitted from TM Cleaner review text.";
                return new[]
                {
                    Finding(
                        context,
                        evidence,
                        tagCountEvidence,
                        "源文和译文中的 RWS 原生 Tag 序列不一致。Tag 是受保护结构，请在 Trados 原生 TM 界面核对位置。证据：" + tagCountEvidence,
                        "Native TM tag sequences differ between source and target. Review the tag placement in the Trados native TM view before writeback. Evidence: " + tagCountEvidence)
                };
            }

            /// <summary>
            /// Returns the captured markers without blank entries when any remain; otherwise
            /// extracts markers from the fallback text.
            /// </summary>
            private static List<string> ResolveNativeMarkers(IEnumerable<string> capturedMarkers, string fallbackText)
            {
                var captured = (capturedMarkers ?? Enumerable.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
                return captured.Count > 0
                    ? captured
                    : TmCleanerNativeTagTextService.ExtractNativeTagMarkers(fallbackText);
            }
        }

        /// <summary>
        /// Applies the enabled entries of the guide-term configuration: for each entry whose source
        /// term occurs in the source, it checks required and forbidden target terms.
        /// </summary>
        private sealed class TerminologyRule : RuleBase
        {
            private readonly TmCleanerGuideTermConfigStore _store;

            public TerminologyRule(TmCleanerGuideTermConfigStore store)
                : base("Terminology", "Terminology", TmCleanerFindingSeverity.High)
            {
                // A null store is replaced with a new default one, so Inspect never has to check
                // _store.
                _store = store ?? new TmCleanerGuideTermConfigStore();
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var results = new List<TmCleanerRuleResult>();
                TmCleanerGuideTermConfig config;
                try
                {
                    // The configuration is loaded on every Inspect call, so edits to the stored
                    // terms take effect on the next unit; any load failure makes the rule report
                    // nothing.
                    config = _store.Load();
                }
                catch
                {
                    return results;
                }

                // Both texts have all whitespace removed, so a term is found even when spacing
                // differs: "blood pressure" matches "bloodpressure".
                var source = NormalizeTerm(context.Source);
                var target = NormalizeTerm(context.Target);
                foreach (var entry in (config.Terminology ?? new List<TmCleanerTerminologyEntry>()).Where(x => x != null && x.Enabled))
                {
                    var sourceTerm = NormalizeTerm(entry.SourceTerm);
                    // An entry with an empty source term is not skipped here, so its required and
                    // forbidden checks apply to every unit.
                    if (sourceTerm.Length > 0 && source.IndexOf(sourceTerm, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // One matching required term is enough: with required "A/B", a target
                    // containing either A or B passes.
                    var required = SplitTerms(entry.RequiredTargetTerms);
                    if (required.Count > 0 && !required.Any(x => target.IndexOf(NormalizeTerm(x), StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // The "required|" prefix on the evidence key keeps required-term and
                        // forbidden-term findings for the same entry apart during deduplication.
                        var evidence = "sourceTerm=" + (entry.SourceTerm ?? string.Empty) + "; required=" + string.Join(", ", required);
                        results.Add(Finding(
                            context,
                            "required|" + evidence,
                            evidence,
                            "术语一致性风险：源文包含术语“" + (entry.SourceTerm ?? string.Empty) + "”，但译文未使用项目必用译法：" + string.Join(", ", required) + "。请按客户术语表统一。",
                            "Terminology risk: the source contains term \"" + (entry.SourceTerm ?? string.Empty) + "\", but the target does not use a required project translation: " + string.Join(", ", required) + ". Align with the client glossary."));
                    }

                    // Only the first forbidden term found in the target is reported for each
                    // entry, in the order listed in the configuration.
                    var forbidden = SplitTerms(entry.ForbiddenTargetTerms).FirstOrDefault(x => target.IndexOf(NormalizeTerm(x), StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!string.IsNullOrWhiteSpace(forbidden))
                    {
                        var evidence = "forbidden=" + forbidden;
                        results.Add(Finding(
                            context,
                            "forbidden|" + evidence,
                            evidence,
                            "术语一致性风险：译文使用了项目禁用译法“" + forbidden + "”。请改为允许译法或在误报学习库中说明原因。",
                            "Terminology risk: the target uses forbidden project terminology \"" + forbidden + "\". Replace it with an allowed variant or document the exception as a false positive."));
                    }
                }

                return results;
            }

            private static string NormalizeTerm(string value)
            {
                return Regex.Replace(QACore.RemoveTagMarkers(value ?? string.Empty), @"\s+", string.Empty).Trim();
            }

            /// <summary>
            /// Splits on pipe, slash, comma, semicolon and line breaks, trims parts and drops blank
            /// or case-insensitive repeats; "a/b; A ,c" becomes [a, b, c].
            /// </summary>
            private static List<string> SplitTerms(string value)
            {
                return (value ?? string.Empty)
                    .Split(new[] { '|', '/', ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Reports source acronyms that do not appear in the target, only when the target's
        /// language profile is Latin.
        /// </summary>
        private sealed class CaseConsistencyRule : RuleBase
        {
            public CaseConsistencyRule()
                : base("CaseConsistency", "Case", TmCleanerFindingSeverity.Low)
            {
            }

            private const string AcronymPattern = @"\b[A-Z][A-Z0-9]{1,}\b";

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var targetProfile = TmCleanerLanguageProfileResolver.Resolve(context.TargetCulture, context.Target);
                // Targets resolved as non-Latin, such as CJK text, are skipped entirely.
                if (!targetProfile.IsLatin)
                {
                    return new List<TmCleanerRuleResult>();
                }

                // Source tokens with raw text shorter than two characters are ignored.
                var sourceTokens = TmCleanerLocalQaTextAnalyzer.ExtractAcronyms(context.Source)
                    .Where(x => x.RawText.Length >= 2)
                    .ToList();
                var targetTokens = TmCleanerLocalQaTextAnalyzer.ExtractAcronyms(context.Target);
                // The check runs only one way: acronyms that appear only in the target are not
                // reported, and matching uses ordinal comparison of normalized values.
                var missingTokens = sourceTokens.Where(x => !targetTokens.Any(y => string.Equals(y.NormalizedValue, x.NormalizedValue, StringComparison.Ordinal))).ToList();
                if (missingTokens.Count == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }

                var evidence = "missing acronyms in target=[" + FormatValues(missingTokens.Select(x => x.NormalizedValue)) + "]";
                // The missing tokens are passed as the source side and an empty list as the target
                // side, so the occurrence evidence shows only what is absent.
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "acronyms",
                        missingTokens,
                        new List<TmCleanerTokenOccurrence>(),
                        "可保护文本风险：译文可能遗漏或改变了源文大写缩略词、型号或产品名。请确认是否应原样保留。证据：" + evidence,
                        "Protected-text risk: the target may omit or change source acronyms, model names, or product names. Confirm whether they should be preserved. Evidence: " + evidence,
                        TmCleanerFindingSeverity.Low)
                };
            }
        }

        /// <summary>
        /// Checks two things independently: whether the final punctuation marks of source and
        /// target are compatible, and whether the target contains runs of spaces.
        /// </summary>
        private sealed class PunctuationRule : RuleBase
        {
            public PunctuationRule()
                : base("PunctuationConsistency", "Punctuation", TmCleanerFindingSeverity.Low)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var results = new List<TmCleanerRuleResult>();
                var sourceEnding = LastSentencePunctuation(context.Source);
                var targetEnding = LastSentencePunctuation(context.Target);
                // For a CJK source with a Latin target, a full-width semicolon or colon at the end
                // of the source is treated as style and ignored.
                if (IsCjkToLatinSentence(context))
                {
                    sourceEnding = TreatCjkListPunctuationAsStyle(sourceEnding);
                }
                // When either side has no recognized final punctuation, no ending finding is
                // produced, so a period dropped from the target is not reported.
                if (sourceEnding.Length > 0
                    && targetEnding.Length > 0
                    && !AreCompatibleSentenceEndings(sourceEnding, targetEnding))
                {
                    // The evidence text is also the evidence key, so each distinct pair of endings
                    // forms its own dedup key.
                    var evidence = "sourceEnding=" + sourceEnding + "; targetEnding=" + targetEnding;
                    results.Add(Finding(
                        context,
                        evidence,
                        evidence,
                        "版式/语气风险：源文和译文句末标点不一致。请确认是否改变了疑问、强调、列表或 UI 提示语气。证据：" + evidence,
                        "Formatting/tone risk: sentence-ending punctuation differs. Confirm it did not change a question, emphasis, list, or UI prompt tone. Evidence: " + evidence));
                }

                // Two or more consecutive spaces in the target are reported unless the whitespace
                // looks intentional.
                if (Regex.IsMatch(context.Target ?? string.Empty, "  +") && !LooksLikeAlignedWhitespace(context.Source, context.Target))
                {
                    results.Add(Finding(
                        context,
                        "double-space",
                        "target contains consecutive spaces",
                        "格式风险：译文包含连续空格。建议清理后再交付或写回 TM。",
                        "Formatting risk: the target contains consecutive spaces. Clean it before delivery or TM writeback.",
                        Regex.Replace(context.Target ?? string.Empty, "  +", " "),
                        TmCleanerFindingSeverity.Low,
                        false));
                }

                return results;
            }

            /// <summary>
            /// Returns the final character after tag removal and trimming when it is one of the
            /// listed ASCII or full-width sentence marks, and an empty string otherwise.
            /// </summary>
            private static string LastSentencePunctuation(string value)
            {
                var text = QACore.RemoveTagMarkers(value ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    return string.Empty;
                }

                var last = text[text.Length - 1].ToString();
                return ".!?;:。！？；：".IndexOf(last, StringComparison.Ordinal) >= 0 ? last : string.Empty;
            }

            /// <summary>
            /// Whitespace counts as intentional when the source also has a run of two or more
            /// spaces or the target has a run of four or more, as in column-aligned text.
            /// </summary>
            private static bool LooksLikeAlignedWhitespace(string source, string target)
            {
                var sourceText = QACore.RemoveTagMarkers(source ?? string.Empty);
                var targetText = QACore.RemoveTagMarkers(target ?? string.Empty);
                return Regex.IsMatch(sourceText, "  +") || Regex.IsMatch(targetText, " {4,}");
            }

            /// <summary>
            /// Null-tolerant: a null context resolves both profiles from empty culture and text.
            /// </summary>
            private static bool IsCjkToLatinSentence(TmCleanerRuleContext context)
            {
                var source = TmCleanerLanguageProfileResolver.Resolve(context != null ? context.SourceCulture : string.Empty, context != null ? context.Source : string.Empty);
                var target = TmCleanerLanguageProfileResolver.Resolve(context != null ? context.TargetCulture : string.Empty, context != null ? context.Target : string.Empty);
                return source.IsCjk && target.IsLatin;
            }

            /// <summary>
            /// Maps full-width semicolon, full-width colon and the ideographic comma to empty,
            /// meaning no ending to compare; other values pass through.
            /// </summary>
            private static string TreatCjkListPunctuationAsStyle(string value)
            {
                return value == "；" || value == "：" || value == "、" ? string.Empty : value ?? string.Empty;
            }

            /// <summary>
            /// Endings match when they are identical or equal after folding full-width forms to
            /// ASCII, so "。" matches "." but "？" against "." is reported.
            /// </summary>
            private static bool AreCompatibleSentenceEndings(string left, string right)
            {
                if (string.Equals(left, right, StringComparison.Ordinal))
                {
                    return true;
                }
                return NormalizeEnding(left) == NormalizeEnding(right);
            }

            private static string NormalizeEnding(string value)
            {
                if (value == "。" || value == ".") return ".";
                if (value == "！" || value == "!") return "!";
                if (value == "？" || value == "?") return "?";
                if (value == "；" || value == ";") return ";";
                if (value == "：" || value == ":") return ":";
                return value ?? string.Empty;
            }
        }

        private sealed class BracketRule : RuleBase
        {
            public BracketRule()
                : base("BracketConsistency", "Brackets", TmCleanerFindingSeverity.Medium)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var source = ExtractBracketProfile(context.Source);
                var target = ExtractBracketProfile(context.Target);
                if (source == target)
                {
                    return new List<TmCleanerRuleResult>();
                }

                var evidence = "source=" + source + "; target=" + target;
                return new[]
                {
                    Finding(
                        context,
                        evidence,
                        evidence,
                        "格式风险：括号结构不一致，可能导致 UI、引用、变量说明或法规条款范围错误。请核对括号成对关系。证据：" + evidence,
                        "Formatting risk: bracket structure differs and may affect UI strings, references, variable notes, or regulatory clause scope. Check bracket pairing. Evidence: " + evidence)
                };
            }

            private static string ExtractBracketProfile(string value)
            {
                var text = QACore.RemoveTagMarkers(value ?? string.Empty);
                return string.Join(",", new[]
                {
                    Count(text, '(') + ":" + Count(text, ')'),
                    Count(text, '[') + ":" + Count(text, ']'),
                    Count(text, '{') + ":" + Count(text, '}'),
                    Count(text, '（') + ":" + Count(text, '）'),
                    Count(text, '【') + ":" + Count(text, '】')
                });
            }

            private static int Count(string text, char ch)
            {
                return (text ?? string.Empty).Count(x => x == ch);
            }
        }

        /// <summary>
        /// Checks bracket and quote pairing within each side separately rather than comparing
        /// source with target, so a break in either side is reported even if both sides have it.
        /// </summary>
        private sealed class LanguageAwareBracketRule : RuleBase
        {
            public LanguageAwareBracketRule()
                : base("BracketConsistency", "Brackets", TmCleanerFindingSeverity.Medium)
            {
            }

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                // Positions in the analysis refer to the text returned by QACore.RemoveTagMarkers,
                // not to the raw segment.
                var sourceText = QACore.RemoveTagMarkers(context.Source ?? string.Empty);
                var targetText = QACore.RemoveTagMarkers(context.Target ?? string.Empty);
                var sourceAnalysis = AnalyzeBrackets(sourceText);
                var targetAnalysis = AnalyzeBrackets(targetText);
                var problems = new List<BracketProblem>();
                // WithSide changes the problem object itself and returns it, marking which side
                // each problem came from.
                problems.AddRange(sourceAnalysis.Problems.Select(x => x.WithSide(TmCleanerEvidenceSide.Source)));
                problems.AddRange(targetAnalysis.Problems.Select(x => x.WithSide(TmCleanerEvidenceSide.Target)));
                if (problems.Count == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }

                // The evidence key joins every problem message, so two units' worth of identical
                // messages collapse, but any different problem yields a new key.
                var builder = new TmCleanerDiagnosticBuilder(RuleId, Category, DefaultSeverity)
                    .SetSummary("Bracket pair is incomplete or structurally broken.")
                    .SetEvidenceKey("bracket|" + string.Join("|", problems.Select(x => x.Message)));
                // Each problem gets a numbered key "bracket-0", "bracket-1" and so on, linking its
                // evidence row to its highlight span.
                for (var i = 0; i < problems.Count; i++)
                {
                    var problem = problems[i];
                    var key = "bracket-" + i.ToString(CultureInfo.InvariantCulture);
                    // The token text goes into the source or target evidence column depending on
                    // the problem's side, and the other column is left empty.
                    builder.AddEvidence(key, problem.Message, problem.Side == TmCleanerEvidenceSide.Source ? problem.TokenText : string.Empty, problem.Side == TmCleanerEvidenceSide.Target ? problem.TokenText : string.Empty);
                    builder.AddSpan(problem.Side, problem.Start, problem.Length, problem.Role, key);
                }

                var result = builder.Build(
                    context,
                    "括号不成对或结构断裂。请只修复缺失、错配或损坏的括号，不要因为全角/半角风格差异改写译文。",
                    "Bracket pairing is incomplete or structurally broken. Fix only missing, mismatched, or damaged brackets; do not change the target only for full-width/half-width style differences.");
                return new[] { result };
            }

            /// <summary>
            /// Scans left to right with a stack of open brackets: an opener is pushed, a closer of
            /// the same class pops it, and anything left over at the end is reported. Example:
            /// "(a]" records a mismatched "]" at index 2 without popping, then at the end reports
            /// "(" at index 0 as unclosed, plus a zero-length expected closer at index 3.
            /// </summary>
            private static BracketAnalysis AnalyzeBrackets(string text)
            {
                var stack = new Stack<BracketToken>();
                var problems = new List<BracketProblem>();
                var safeText = text ?? string.Empty;
                for (var i = 0; i < safeText.Length; i++)
                {
                    var ch = safeText[i];
                    BracketClass bracketClass;
                    // A left curly quote closes a low-high quotation that opened with "„".
                    if (ch == '“' && stack.Count > 0 && stack.Peek().Token == '„')
                    {
                        stack.Pop();
                        continue;
                    }
                    if (TryGetOpenClass(ch, out bracketClass))
                    {
                        // A "<" next to a letter, digit or "=" is treated as a comparison and
                        // ignored; so in "<b>" both angle brackets are skipped, since "b" sits
                        // beside each one.
                        if (ch == '<' && LooksLikeComparisonOperator(safeText, i))
                        {
                            continue;
                        }
                        stack.Push(new BracketToken(ch, i, bracketClass));
                        continue;
                    }
                    if (TryGetCloseClass(ch, out bracketClass))
                    {
                        // A closer with nothing open is an extra bracket unless it is a ">" that
                        // looks like a comparison.
                        if (stack.Count == 0)
                        {
                            if (ch == '>' && LooksLikeComparisonOperator(safeText, i))
                            {
                                continue;
                            }
                            problems.Add(new BracketProblem("Unexpected closing bracket \"" + ch + "\".", ch.ToString(), i, 1, TmCleanerSpanRole.Extra));
                            continue;
                        }

                        var opening = stack.Peek();
                        // A closer of the wrong class is reported but does not pop, so the opener
                        // stays open and is also reported at the end if never closed.
                        if (opening.Class != bracketClass)
                        {
                            if (ch == '>' && LooksLikeComparisonOperator(safeText, i))
                            {
                                continue;
                            }
                            problems.Add(new BracketProblem("Mismatched closing bracket \"" + ch + "\".", ch.ToString(), i, 1, TmCleanerSpanRole.Changed));
                            continue;
                        }
                        stack.Pop();
                    }
                }
                // Stack enumeration runs from top to bottom, so unclosed openers are reported
                // innermost first, each adding two problems: one at the opener and one zero-length
                // marker at the end of the text.
                foreach (var opening in stack)
                {
                    problems.Add(new BracketProblem("Missing closing bracket for \"" + opening.Token + "\".", opening.Token.ToString(), opening.Start, 1, TmCleanerSpanRole.Missing));
                    problems.Add(new BracketProblem("Expected closing bracket near end of text.", string.Empty, safeText.Length, 0, TmCleanerSpanRole.Missing));
                }
                return new BracketAnalysis(problems);
            }

            /// <summary>
            /// Returns true only for "&lt;" or "&gt;" whose nearest non-whitespace neighbor on
            /// either side is a letter, digit or "=". Example: in "x &gt;= 5" the next non-space
            /// character is "=", so it counts as a comparison.
            /// </summary>
            private static bool LooksLikeComparisonOperator(string text, int index)
            {
                var safeText = text ?? string.Empty;
                if (index < 0 || index >= safeText.Length)
                {
                    return false;
                }
                var ch = safeText[index];
                if (ch != '<' && ch != '>')
                {
                    return false;
                }
                var previous = PreviousNonWhiteSpace(safeText, index - 1);
                var next = NextNonWhiteSpace(safeText, index + 1);
                return char.IsLetterOrDigit(previous) || char.IsLetterOrDigit(next) || next == '=' || previous == '=';
            }

            /// <summary>
            /// Searches backward from the given index, clamped to the last valid position, and
            /// returns '\0' when nothing is found, which is neither a letter, digit nor "=".
            /// </summary>
            private static char PreviousNonWhiteSpace(string text, int index)
            {
                for (var i = Math.Min(index, (text ?? string.Empty).Length - 1); i >= 0; i--)
                {
                    if (!char.IsWhiteSpace(text[i]))
                    {
                        return text[i];
                    }
                }
                return '\0';
            }

            /// <summary>
            /// Searches forward from the index, clamped to zero, and returns '\0' when only
            /// whitespace remains.
            /// </summary>
            private static char NextNonWhiteSpace(string text, int index)
            {
                var safeText = text ?? string.Empty;
                for (var i = Math.Max(0, index); i < safeText.Length; i++)
                {
                    if (!char.IsWhiteSpace(safeText[i]))
                    {
                        return safeText[i];
                    }
                }
                return '\0';
            }

            /// <summary>
            /// Maps an opening character to its bracket class; ASCII, full-width and CJK forms
            /// share a class, so "(" can be closed by "）".
            /// </summary>
            private static bool TryGetOpenClass(char ch, out BracketClass bracketClass)
            {
                switch (ch)
                {
                    case '(':
                    case '﹙':
                    case '（':
                        bracketClass = BracketClass.Parentheses;
                        return true;
                    case '[':
                    case '【':
                    case '〖':
                    case '﹝':
                    case '［':
                        bracketClass = BracketClass.Square;
                        return true;
                    case '{':
                    case '｛':
                        bracketClass = BracketClass.Brace;
                        return true;
                    case '<':
                    case '«':
                    case '〈':
                    case '《':
                        bracketClass = BracketClass.Angle;
                        return true;
                    case '“':
                    case '„':
                    case '「':
                    case '『':
                        bracketClass = BracketClass.Quote;
                        return true;
                    default:
                        // On a false return the out value is a placeholder, and callers only read
                        // it when the method returns true.
                        bracketClass = BracketClass.Parentheses;
                        return false;
                }
            }

            /// <summary>
            /// The closing counterpart of TryGetOpenClass; a closer pairs with any opener of the
            /// same class, whatever its width or form.
            /// </summary>
            private static bool TryGetCloseClass(char ch, out BracketClass bracketClass)
            {
                switch (ch)
                {
                    case ')':
                    case '﹚':
                    case '）':
                        bracketClass = BracketClass.Parentheses;
                        return true;
                    case ']':
                    case '】':
                    case '〗':
                    case '﹞':
                    case '］':
                        bracketClass = BracketClass.Square;
                        return true;
                    case '}':
                    case '｝':
                        bracketClass = BracketClass.Brace;
                        return true;
                    case '>':
                    case '»':
                    case '〉':
                    case '》':
                        bracketClass = BracketClass.Angle;
                        return true;
                    case '”':
                    case '」':
                    case '』':
                        bracketClass = BracketClass.Quote;
                        return true;
                    default:
                        bracketClass = BracketClass.Parentheses;
                        return false;
                }
            }

            /// <summary>
            /// One opened bracket on the stack: the character, its index in the scanned text, and
            /// its class.
            /// </summary>
            private sealed class BracketToken
            {
                public BracketToken(char token, int start, BracketClass bracketClass)
                {
                    Token = token;
                    Start = start;
                    Class = bracketClass;
                }

                public char Token { get; private set; }

                public int Start { get; private set; }

                public BracketClass Class { get; private set; }
            }

            private sealed class BracketAnalysis
            {
                public BracketAnalysis(List<BracketProblem> problems)
                {
                    Problems = problems ?? new List<BracketProblem>();
                }

                public List<BracketProblem> Problems { get; private set; }
            }

            /// <summary>
            /// A detected problem with a message, the offending token text and the span to
            /// highlight; Side starts as Target until WithSide sets it.
            /// </summary>
            private sealed class BracketProblem
            {
                public BracketProblem(string message, string tokenText, int start, int length, TmCleanerSpanRole role)
                {
                    Message = message ?? string.Empty;
                    TokenText = tokenText ?? string.Empty;
                    // Start and length are clamped to be non-negative, so the span passed to the
                    // diagnostic builder never starts before the text.
                    Start = Math.Max(0, start);
                    Length = Math.Max(0, length);
                    Role = role;
                    Side = TmCleanerEvidenceSide.Target;
                }

                public string Message { get; private set; }
                public string TokenText { get; private set; }
                public int Start { get; private set; }
                public int Length { get; private set; }
                public TmCleanerSpanRole Role { get; private set; }
                public TmCleanerEvidenceSide Side { get; private set; }

                public BracketProblem WithSide(TmCleanerEvidenceSide side)
                {
                    Side = side;
                    return this;
                }
            }

            private enum BracketClass
            {
                Parentheses,
                Square,
                Brace,
                Angle,
                Quote
            }
        }

        /// <summary>
        /// Compares drug-dose expressions extracted from both sides as sets and reports a
        /// high-severity finding when they differ.
        /// </summary>
        private sealed class DrugDoseRule : RuleBase
        {
            public DrugDoseRule()
                : base("DrugDoseConsistency", "DrugDose", TmCleanerFindingSeverity.High)
            {
            }

            private const string DosePattern = @"\b\d+(?:\.\d+)?\s*(?:mg/kg|mg/mL|mg|mcg|ug|g|mL|ml|IU|U)(?:\s*/\s*(?:kg|m2|mL|day|d|h))?\b";

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var sourceDoses = TmCleanerLocalQaTextAnalyzer.ExtractDoses(context.Source);
                var targetDoses = TmCleanerLocalQaTextAnalyzer.ExtractDoses(context.Target);
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(sourceDoses, targetDoses))
                {
                    return new List<TmCleanerRuleResult>();
                }
                var evidence = DifferenceEvidence("doses",
                    sourceDoses.Select(x => x.NormalizedValue).ToList(),
                    targetDoses.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "doses",
                        sourceDoses,
                        targetDoses,
                        "高风险内容：药品剂量不一致。医学、药械、临床和安全性文本请优先处理，不要批量忽略。证据：" + evidence,
                        "High-risk content: drug dose expressions differ. Prioritize this in medical, device, clinical, and safety content; do not bulk-ignore it. Evidence: " + evidence)
                };
            }

            private static List<string> NormalizeDoses(IEnumerable<string> values)
            {
                return (values ?? Enumerable.Empty<string>())
                    .Select(x => Regex.Replace((x ?? string.Empty).Trim(), @"\s+", string.Empty).Replace("mcg", "ug"))
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Compares regulatory and standard identifiers extracted from both sides as sets and
        /// reports a medium-severity finding when they differ.
        /// </summary>
        private sealed class RegulationNumberRule : RuleBase
        {
            public RegulationNumberRule()
                : base("RegulationNumberConsistency", "Regulatory", TmCleanerFindingSeverity.Medium)
            {
            }

            private const string RegulationPattern = @"\b(?:Regulation|Directive|Article|Section|Clause|Annex|ISO|IEC|ICH|FDA|EU)\s*[A-Za-z0-9()./\-]+|\b[A-Z]{1,6}[- ]?\d{2,}(?:[-./]\d+)*\b";

            public override IReadOnlyList<TmCleanerRuleResult> Inspect(TmCleanerRuleContext context)
            {
                var sourceIds = TmCleanerLocalQaTextAnalyzer.ExtractRegulatoryIds(context.Source);
                var targetIds = TmCleanerLocalQaTextAnalyzer.ExtractRegulatoryIds(context.Target);
                if (TmCleanerDiagnosticFactory.SameNormalizedSet(sourceIds, targetIds))
                {
                    return new List<TmCleanerRuleResult>();
                }
                // Having no identifiers on either side also ends the check with no finding,
                // whatever the set comparison returned.
                if (sourceIds.Count == 0 && targetIds.Count == 0)
                {
                    return new List<TmCleanerRuleResult>();
                }

                var evidence = DifferenceEvidence("regulatory identifiers",
                    sourceIds.Select(x => x.NormalizedValue).ToList(),
                    targetIds.Select(x => x.NormalizedValue).ToList());
                return new[]
                {
                    OccurrenceFinding(
                        context,
                        "regulatory identifiers",
                        sourceIds,
                        targetIds,
                        "合规风险：法规编号或标准编号可能不一致。请核对条款号、标准号、附录号或监管文件编号。证据：" + evidence,
                        "Compliance risk: regulatory or standard identifiers may differ. Check clause numbers, standard IDs, annex references, or regulatory document IDs. Evidence: " + evidence)
                };
            }
        }
    }
}
