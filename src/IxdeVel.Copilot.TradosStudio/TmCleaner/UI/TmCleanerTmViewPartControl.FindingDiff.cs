/*
 * Shows the difference between a finding's current target and its suggested target as clickable
 * tokens in a rich text box. The user can switch each removal or addition on or off, and the
 * edited suggestion is rebuilt from those tokens. RenderFindingDiff shows a quick prefix/suffix
 * diff at once, then computes a detailed diff on a background task. ApplyFindingDiffTokens swaps
 * in the detailed result only if the request counter, the diff's finding key and the user's edits
 * all show it is still current. Clicks and accept/reject-all write the rebuilt text into the
 * target box, through native tag mapping when tags are present, and undo the toggles if that
 * mapping fails. The file also holds a reflective method invoker, text for locate failure reasons,
 * the finding detail text and the filter entry point.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using TField = System.Reflection.FieldInfo;
using TMethod = System.Reflection.MethodInfo;
using TmColor = System.Drawing.Color;
using WinForms = System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl
    {
        /// <summary>
        /// Matches instance methods of any visibility by name, ignoring case, then tries each
        /// overload with the same parameter count whose arguments all convert. The first overload
        /// that invokes without throwing decides the result. A false bool return makes the whole
        /// call fail without trying further overloads. An exception is swallowed and the next
        /// candidate is tried.
        /// </summary>
        private static bool TryInvokeMethod(object target, string methodName, object[] arguments, out object result)
        {
            result = null;
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            // A null argument array is treated as a call with no parameters.
            var args = arguments ?? new object[0];
            var candidates = target
                .GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var method in candidates)
            {
                var parameters = method.GetParameters();
                if (parameters.Length != args.Length)
                {
                    continue;
                }

                var converted = new object[args.Length];
                var compatible = true;
                for (var i = 0; i < parameters.Length; i++)
                {
                    // One argument that cannot convert rules out this overload; nothing is invoked
                    // until every argument has converted.
                    if (!TryConvertMethodArgument(args[i], parameters[i].ParameterType, out var convertedArg))
                    {
                        compatible = false;
                        break;
                    }

                    converted[i] = convertedArg;
                }

                if (!compatible)
                {
                    continue;
                }

                try
                {
                    result = method.Invoke(target, converted);
                    // A void method returns null, which counts as success here.
                    return IsSuccessfulInvocationResult(result);
                }
                catch
                {
                    result = null;
                }
            }

            return false;
        }

        /// <summary>
        /// Null is accepted for reference and Nullable&lt;T&gt; parameters and left as null, but
        /// rejected for plain value types. Values that already fit pass through unchanged. Anything
        /// else goes through ConvertPropertyValue, and a throw there means the overload does not
        /// match.
        /// </summary>
        private static bool TryConvertMethodArgument(object value, Type parameterType, out object converted)
        {
            converted = null;
            if (parameterType == null)
            {
                converted = value;
                return true;
            }

            // A Nullable<int> parameter is checked and converted against int, so a long value of 5
            // is handed to ConvertPropertyValue with int as the target type.
            var effectiveType = Nullable.GetUnderlyingType(parameterType) ?? parameterType;
            if (value == null)
            {
                if (effectiveType.IsValueType && Nullable.GetUnderlyingType(parameterType) == null)
                {
                    return false;
                }

                return true;
            }

            if (effectiveType.IsInstanceOfType(value))
            {
                converted = value;
                return true;
            }

            try
            {
                converted = ConvertPropertyValue(value, effectiveType);
                return true;
            }
            catch
            {
                converted = null;
                return false;
            }
        }

        private static bool IsSuccessfulInvocationResult(object result)
        {
            // Only a boxed false counts as failure; null and any non-bool result count as success.
            return !(result is bool) || (bool)result;
        }

        private string TranslateLocateFailureReason(string reasonCode)
        {
            // Codes are trimmed before matching. An unknown code is shown as it stands, and only a
            // blank code becomes the generic unknown-reason text.
            switch ((reasonCode ?? string.Empty).Trim())
            {
                case "maintenance_session_null":
                    return L("维护会话为空", "maintenance session is unavailable");
                case "request_superseded":
                    return L("用户已切换到新的卡片", "the user switched to another card");
                case "select_row_failed":
                    return L("已找到行但高亮失败", "the row was found but could not be highlighted");
                case "native_filter_no_text":
                    return L("没有可用于原生筛选的源文/译文", "no source/target text is available for native filtering");
                case "native_filter_property_unavailable":
                    return L("Studio 当前维护会话不支持文本筛选属性", "the current Studio maintenance session does not expose text filter properties");
                case "native_filter_apply_unavailable":
                    return L("Studio 当前维护会话不支持应用筛选", "the current Studio maintenance session does not support applying filters");
                case "native_filter_row_not_found":
                    return L("原生文本筛选未精确命中目标 TU", "native text filtering did not hit the target TU exactly");
                default:
                    return string.IsNullOrWhiteSpace(reasonCode) ? L("未知原因", "unknown reason") : reasonCode;
            }
        }

        /// <summary>
        /// Each call starts a new diff session for a new finding. Repeat calls for the same finding
        /// re-render the existing tokens, so the user's toggles are kept.
        /// </summary>
        private void RenderFindingDiff(TmCleanerFinding finding, string originalTarget, string suggestionTarget)
        {
            var findingKey = BuildFindingDisplayIdentity(finding);
            if (!HasActionableSuggestion(finding))
            {
                // The key is recorded even with no suggestion, so a later call for the same
                // finding that does have tokens still counts as the same session.
                _diffSessionFindingKey = findingKey;
                _diffVisualTokens = new List<DiffVisualToken>();
                _diffVisualTokensAreFastPreview = false;
                _diffVisualTokensWereEdited = false;
                // Bumping the counter makes any detailed diff still running for the previous
                // finding discard its result.
                Interlocked.Increment(ref _findingDiffResolveRequestId);
                _findingDiffBox.Clear();
                _findingDiffBox.AppendText(BuildNoActionableSuggestionText(finding));
                return;
            }
            // The key is compared ignoring case. An empty token list also forces a rebuild, so a
            // session that was cleared above starts over.
            if (!string.Equals(_diffSessionFindingKey ?? string.Empty, findingKey, StringComparison.OrdinalIgnoreCase) ||
                _diffVisualTokens == null ||
                _diffVisualTokens.Count == 0)
            {
                _diffSessionFindingKey = findingKey;
                _diffVisualTokens = BuildFastDiffVisualTokens(originalTarget, suggestionTarget);
                _diffVisualTokensAreFastPreview = true;
                _diffVisualTokensWereEdited = false;
                RenderCurrentDiffVisualTokens();
                // The request id is captured before the task starts; ApplyFindingDiffTokens
                // compares it with the live counter to spot results that were overtaken.
                var requestId = Interlocked.Increment(ref _findingDiffResolveRequestId);
                // The detailed diff is static and works only on the two strings, so it can run off
                // the UI thread. The continuation is put back on the UI synchronization context
                // because it touches the controls.
                Task.Run(() => BuildDiffVisualTokens(originalTarget, suggestionTarget))
                    .ContinueWith(
                        task => ApplyFindingDiffTokens(findingKey, requestId, task),
                        TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }

            RenderCurrentDiffVisualTokens();
        }

        /// <summary>
        /// Runs on the UI thread after the background diff. It keeps the fast preview in place
        /// unless the detailed result is usable and nothing has made it out of date.
        /// </summary>
        private void ApplyFindingDiffTokens(
            string findingKey,
            int requestId,
            Task<List<DiffVisualToken>> task)
        {
            // The result is dropped if the control is gone, a newer request has started, or the
            // diff now belongs to another finding.
            if (IsDisposed ||
                requestId != Volatile.Read(ref _findingDiffResolveRequestId) ||
                !string.Equals(_diffSessionFindingKey ?? string.Empty, findingKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Once the user has toggled a token, their choices win over the detailed diff, which
            // would reset every token to enabled.
            if (_diffVisualTokensWereEdited)
            {
                return;
            }

            // This is checked before task.Result, which would throw for a faulted or cancelled
            // task.
            if (task == null || task.IsFaulted || task.IsCanceled)
            {
                _diffVisualTokensAreFastPreview = false;
                if (_diffVisualTokens == null || _diffVisualTokens.Count == 0)
                {
                    // The fallback reads the selected finding's Target and Suggestion, not the
                    // strings passed to the background task.
                    _diffVisualTokens = BuildSimpleDiffVisualTokens(GetSelectedFinding()?.Target, GetSelectedFinding()?.Suggestion);
                }
                RenderCurrentDiffVisualTokens();
                return;
            }

            var resolved = task.Result ?? new List<DiffVisualToken>();
            // An empty list means BuildDiffVisualTokens hit a size limit or found no text, so the
            // fast preview is kept if one exists.
            if (resolved.Count == 0)
            {
                if (_diffVisualTokens == null || _diffVisualTokens.Count == 0)
                {
                    _diffVisualTokens = BuildSimpleDiffVisualTokens(GetSelectedFinding()?.Target, GetSelectedFinding()?.Suggestion);
                    _diffVisualTokensAreFastPreview = false;
                    RenderCurrentDiffVisualTokens();
                }

                return;
            }

            // A result that is too long to render is thrown away in the same way, keeping the
            // coarser preview.
            if (resolved.Count > MaxRenderedFindingDiffTokens)
            {
                if (_diffVisualTokens == null || _diffVisualTokens.Count == 0)
                {
                    _diffVisualTokens = BuildSimpleDiffVisualTokens(GetSelectedFinding()?.Target, GetSelectedFinding()?.Suggestion);
                    _diffVisualTokensAreFastPreview = false;
                    RenderCurrentDiffVisualTokens();
                }

                return;
            }

            _diffVisualTokens = resolved;
            _diffVisualTokensAreFastPreview = false;
            RenderCurrentDiffVisualTokens();
        }

        private string BuildNoActionableSuggestionText(TmCleanerFinding finding)
        {
            // The message is chosen by origin: AI QA findings, Local QA findings the AI has
            // reviewed, and a default for all other findings.
            if (finding != null &&
                string.Equals(finding.Origin ?? string.Empty, "LLM", StringComparison.OrdinalIgnoreCase))
            {
                return L(
                    "AI QA 已报告问题，但没有提供可直接套用的建议译文。请依据上方原因和高亮内容人工修改。",
                    "AI QA reported an issue but did not provide a directly applicable target suggestion. Review the reason and highlighted text above, then edit manually.");
            }

            if (finding != null &&
                string.Equals(finding.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase) &&
                finding.ReviewStatus == TmCleanerReviewStatus.Reviewed)
            {
                return L(
                    "AI 已确认该 Local QA 规则问题，但当前没有可直接套用的建议译文。请依据上方原因和高亮内容人工复核。",
                    "AI confirmed this Local QA finding, but there is no directly applicable target suggestion. Review the reason and highlighted text above manually.");
            }

            return L(
                "Local QA 未提供可直接套用的建议译文。请依据上方高亮位置人工核对。",
                "Local QA did not produce a directly applicable target suggestion. Review the highlighted positions above.");
        }

        /// <summary>
        /// Rebuilds the whole box from _diffVisualTokens and records where each token lands, for
        /// the click handler. A non-negative restoreSelectionStart puts the caret back at that spot
        /// and scrolls to it; otherwise the current caret is kept.
        /// </summary>
        private void RenderCurrentDiffVisualTokens(int restoreSelectionStart = -1)
        {
            // This flag makes FindingDiffBoxOnMouseDown ignore events raised while the box is
            // being rebuilt.
            _isRenderingFindingDiff = true;
            _findingDiffBox.SuspendLayout();
            var selectionStart = restoreSelectionStart >= 0 ? restoreSelectionStart : _findingDiffBox.SelectionStart;
            try
            {
                EnsureDiffFontCache();
                _findingDiffBox.Clear();
                _findingDiffBox.SelectionColor = SystemColors.ControlText;
                _findingDiffBox.SelectionFont = _diffFontRegular;
                var noteText = _diffVisualTokensAreFastPreview
                    ? L("Diff 快速预览：点击红色删除/绿色新增可撤回该处修改；细粒度 Diff 会在后台补全。", "Fast diff preview: click red removals or green additions to undo that change; detailed diff will finish in the background.")
                    : L("Diff 说明：点击红色删除/绿色新增可撤回该处修改；再次点击恢复。", "Diff note: click red removals or green additions to undo that change; click again to restore it.");
                _findingDiffBox.AppendText(noteText + Environment.NewLine + Environment.NewLine);
                foreach (var token in _diffVisualTokens ?? new List<DiffVisualToken>())
                {
                    if (string.IsNullOrEmpty(token.Text))
                    {
                        continue;
                    }

                    // Offsets include the note text above the tokens, because they are read from
                    // TextLength as each token is appended.
                    token.Start = _findingDiffBox.TextLength;
                    token.Length = token.Text.Length;
                    if (token.Kind == DiffOpKind.Unchanged)
                    {
                        _findingDiffBox.SelectionColor = SystemColors.ControlText;
                        _findingDiffBox.SelectionFont = _diffFontRegular;
                        _findingDiffBox.AppendText(token.Text);
                    }
                    else if (token.Kind == DiffOpKind.Removed)
                    {
                        // An enabled removal (red with strikeout) will be dropped from the
                        // suggestion. When disabled it turns grey and plain, meaning the original
                        // text is kept.
                        _findingDiffBox.SelectionColor = token.Enabled ? Color.Firebrick : Color.DimGray;
                        _findingDiffBox.SelectionFont = token.Enabled ? _diffFontStrikeout : _diffFontRegular;
                        _findingDiffBox.AppendText(token.Text);
                    }
                    else
                    {
                        _findingDiffBox.SelectionColor = token.Enabled ? Color.ForestGreen : Color.DimGray;
                        // An enabled addition is green and underlined. When disabled it is grey
                        // with strikeout, meaning it is left out.
                        _findingDiffBox.SelectionFont = token.Enabled ? _diffFontUnderline : _diffFontStrikeout;
                        _findingDiffBox.AppendText(token.Text);
                    }
                }

                // The caret is clamped because the rebuilt text may be shorter than before.
                _findingDiffBox.SelectionStart = Math.Max(0, Math.Min(selectionStart, _findingDiffBox.TextLength));
                _findingDiffBox.SelectionLength = 0;
                if (restoreSelectionStart >= 0)
                {
                    _findingDiffBox.ScrollToCaret();
                }
            }
            finally
            {
                _findingDiffBox.ResumeLayout();
                _isRenderingFindingDiff = false;
            }
        }

        /// <summary>
        /// The three derived fonts are rebuilt only when the box font's name, size, unit or style
        /// changes, and the old ones are disposed first. If the box has no font, all three stay
        /// null.
        /// </summary>
        private void EnsureDiffFontCache()
        {
            var baseFont = _findingDiffBox.Font;
            var cacheKey = baseFont == null
                ? string.Empty
                : baseFont.Name + "|" + baseFont.Size + "|" + baseFont.Unit + "|" + (int)baseFont.Style;
            if (string.Equals(_diffFontCacheKey ?? string.Empty, cacheKey ?? string.Empty, StringComparison.Ordinal) &&
                _diffFontRegular != null &&
                _diffFontStrikeout != null &&
                _diffFontUnderline != null)
            {
                return;
            }

            DisposeDiffFontCache();
            if (baseFont == null)
            {
                return;
            }

            _diffFontRegular = new Font(baseFont, FontStyle.Regular);
            _diffFontStrikeout = new Font(baseFont, FontStyle.Strikeout);
            _diffFontUnderline = new Font(baseFont, FontStyle.Underline);
            _diffFontCacheKey = cacheKey;
        }

        private void DisposeDiffFontCache()
        {
            // Each Dispose is wrapped on its own, so one failure cannot stop the other fonts from
            // being released or the fields from being cleared.
            try { _diffFontRegular?.Dispose(); } catch { }
            try { _diffFontStrikeout?.Dispose(); } catch { }
            try { _diffFontUnderline?.Dispose(); } catch { }
            _diffFontRegular = null;
            _diffFontStrikeout = null;
            _diffFontUnderline = null;
            _diffFontCacheKey = null;
        }

        /// <summary>
        /// Returns an empty list as a signal that the input is too large, not that the strings are
        /// equal. ApplyFindingDiffTokens then keeps the fast preview.
        /// </summary>
        private static List<DiffVisualToken> BuildDiffVisualTokens(string originalTarget, string suggestionTarget)
        {
            if ((originalTarget ?? string.Empty).Length + (suggestionTarget ?? string.Empty).Length > MaxInlineFindingDiffChars)
            {
                return new List<DiffVisualToken>();
            }

            var left = TokenizeForDiff(originalTarget);
            var right = TokenizeForDiff(suggestionTarget);
            // The count is worked out in long so large token counts cannot overflow int. For
            // example, 300 and 400 tokens give 301 × 401 = 120,701 cells to compare with the
            // limit.
            if ((long)(left.Count + 1) * (right.Count + 1) > MaxDetailedFindingDiffCells)
            {
                return new List<DiffVisualToken>();
            }

            // Every detailed token starts enabled, so before any click the rebuilt suggestion
            // equals suggestionTarget.
            return ComputeDiff(left, right)
                .Where(token => !string.IsNullOrEmpty(token.Text))
                .Select(token => new DiffVisualToken
                {
                    Kind = token.Kind,
                    Text = token.Text,
                    Enabled = true
                })
                .ToList();
        }

        /// <summary>
        /// A quick character diff: the common prefix and suffix stay unchanged and everything
        /// between becomes one removal and one addition. For "color red" against "colour red" the
        /// prefix is "colo" and the suffix scan stops with leftSuffix 3 and rightSuffix 4. That
        /// gives Unchanged "colo", Added "u" and Unchanged "r red", with no removal.
        /// </summary>
        private static List<DiffVisualToken> BuildFastDiffVisualTokens(string originalTarget, string suggestionTarget)
        {
            var left = originalTarget ?? string.Empty;
            var right = suggestionTarget ?? string.Empty;
            // Equal strings give a single unchanged token. If both are empty, its text is empty
            // and rendering skips it.
            if (string.Equals(left, right, StringComparison.Ordinal))
            {
                return new List<DiffVisualToken>
                {
                    new DiffVisualToken
                    {
                        Kind = DiffOpKind.Unchanged,
                        Text = left,
                        Enabled = true
                    }
                };
            }

            var prefix = 0;
            var maxPrefix = Math.Min(left.Length, right.Length);
            while (prefix < maxPrefix && left[prefix] == right[prefix])
            {
                prefix++;
            }

            var leftSuffix = left.Length - 1;
            var rightSuffix = right.Length - 1;
            // Both suffix indexes are kept at or above prefix, so a character already counted in
            // the prefix is never counted again in the suffix.
            while (leftSuffix >= prefix &&
                   rightSuffix >= prefix &&
                   left[leftSuffix] == right[rightSuffix])
            {
                leftSuffix--;
                rightSuffix--;
            }

            var tokens = new List<DiffVisualToken>();
            AddDiffVisualToken(tokens, DiffOpKind.Unchanged, left.Substring(0, prefix));
            if (leftSuffix >= prefix)
            {
                AddDiffVisualToken(tokens, DiffOpKind.Removed, left.Substring(prefix, leftSuffix - prefix + 1));
            }
            if (rightSuffix >= prefix)
            {
                AddDiffVisualToken(tokens, DiffOpKind.Added, right.Substring(prefix, rightSuffix - prefix + 1));
            }

            // The unchanged suffix is cut from the original, which matches the suggestion's tail
            // character for character.
            var unchangedSuffixStart = leftSuffix + 1;
            if (unchangedSuffixStart < left.Length)
            {
                AddDiffVisualToken(tokens, DiffOpKind.Unchanged, left.Substring(unchangedSuffixStart));
            }

            return tokens.Count == 0
                ? BuildSimpleDiffVisualTokens(left, right)
                : tokens;
        }

        /// <summary>
        /// The coarsest diff: the whole original marked removed and the whole suggestion marked
        /// added, with empty sides left out.
        /// </summary>
        private static List<DiffVisualToken> BuildSimpleDiffVisualTokens(string originalTarget, string suggestionTarget)
        {
            var tokens = new List<DiffVisualToken>();
            if (!string.IsNullOrEmpty(originalTarget))
            {
                AddDiffVisualToken(tokens, DiffOpKind.Removed, originalTarget);
            }
            if (!string.IsNullOrEmpty(suggestionTarget))
            {
                AddDiffVisualToken(tokens, DiffOpKind.Added, suggestionTarget);
            }
            return tokens;
        }

        /// <summary>
        /// Empty text is dropped here, so no token ever has zero length on screen, where it could
        /// never be clicked.
        /// </summary>
        private static void AddDiffVisualToken(List<DiffVisualToken> tokens, DiffOpKind kind, string text)
        {
            if (tokens == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            tokens.Add(new DiffVisualToken
            {
                Kind = kind,
                Text = text,
                Enabled = true
            });
        }

        private void FindingDiffBoxOnMouseDown(object sender, MouseEventArgs e)
        {
            // Only a left click on a rendered, non-empty diff is handled.
            if (_isRenderingFindingDiff || e == null || e.Button != MouseButtons.Left || _diffVisualTokens == null || _diffVisualTokens.Count == 0)
            {
                return;
            }

            // Hit testing uses the Start and Length stored by the last render; unchanged text
            // cannot be clicked.
            var index = _findingDiffBox.GetCharIndexFromPosition(e.Location);
            var token = _diffVisualTokens.FirstOrDefault(item =>
                item.Kind != DiffOpKind.Unchanged &&
                index >= item.Start &&
                index < item.Start + item.Length);
            if (token == null)
            {
                return;
            }

            // With protected tags, the target box is rebuilt through native tag mapping instead of
            // plain text. If that mapping fails, the toggle is undone and the diff redrawn, so the
            // diff view and the target box stay in step.
            if (RichTextProjectionHasProtectedTags(_targetTextBox))
            {
                token.Enabled = !token.Enabled;
                _diffVisualTokensWereEdited = true;
                _diffVisualTokensAreFastPreview = false;
                RenderCurrentDiffVisualTokens(index);
                var adjustedTarget = BuildSuggestionFromDiffVisualTokens();
                if (!TryRenderDiffAdjustedTargetWithNativeTags(adjustedTarget))
                {
                    token.Enabled = !token.Enabled;
                    RenderCurrentDiffVisualTokens(index);
                }

                return;
            }

            token.Enabled = !token.Enabled;
            _diffVisualTokensWereEdited = true;
            _diffVisualTokensAreFastPreview = false;
            RenderCurrentDiffVisualTokens(index);

            // Without tags, the rebuilt suggestion simply replaces the target text, and the caret
            // is clamped to the new length.
            var suggestion = BuildSuggestionFromDiffVisualTokens();
            var selectionStart = _targetTextBox.SelectionStart;
            _targetTextBox.Text = suggestion;
            _targetTextBox.SelectionStart = Math.Max(0, Math.Min(selectionStart, _targetTextBox.TextLength));
            _targetTextBox.SelectionLength = 0;
        }

        private void RejectAllFindingDiffChanges()
        {
            SetAllFindingDiffChanges(false);
        }

        private void AcceptAllFindingDiffChanges()
        {
            SetAllFindingDiffChanges(true);
        }

        /// <summary>
        /// Accepting all sets every removal and addition to enabled, which rebuilds the full
        /// suggestion. Rejecting all disables them, which rebuilds the original target. Both need
        /// tokens and a finding with an actionable suggestion.
        /// </summary>
        private void SetAllFindingDiffChanges(bool accept)
        {
            if (_diffVisualTokens == null ||
                _diffVisualTokens.Count == 0 ||
                !HasActionableSuggestion(GetSelectedFinding()))
            {
                _statusLabel.Text = accept ? L("当前没有可采用的差异。", "There are no diff changes to accept.") : L("当前没有可拒绝的差异。", "There are no diff changes to reject.");
                return;
            }

            // The enabled states are saved by index so the tokens can be restored if native tag
            // mapping rejects the result.
            var previousEnabledStates = _diffVisualTokens.Select(item => item != null && item.Enabled).ToList();
            foreach (var token in _diffVisualTokens)
            {
                if (token != null && token.Kind != DiffOpKind.Unchanged)
                {
                    token.Enabled = accept;
                }
            }

            _diffVisualTokensWereEdited = true;
            _diffVisualTokensAreFastPreview = false;
            RenderCurrentDiffVisualTokens();

            var suggestion = BuildSuggestionFromDiffVisualTokens();
            if (RichTextProjectionHasProtectedTags(_targetTextBox))
            {
                if (!TryRenderDiffAdjustedTargetWithNativeTags(suggestion))
                {
                    // Only changed tokens are restored, matching the tokens the loop above
                    // changed.
                    for (var i = 0; i < _diffVisualTokens.Count; i++)
                    {
                        if (_diffVisualTokens[i] != null && _diffVisualTokens[i].Kind != DiffOpKind.Unchanged)
                        {
                            _diffVisualTokens[i].Enabled = previousEnabledStates[i];
                        }
                    }
                    RenderCurrentDiffVisualTokens();
                    return;
                }
            }
            else
            {
                var selectionStart = _targetTextBox.SelectionStart;
                _targetTextBox.Text = suggestion;
                _targetTextBox.SelectionStart = Math.Max(0, Math.Min(selectionStart, _targetTextBox.TextLength));
                _targetTextBox.SelectionLength = 0;
            }
            _statusLabel.Text = accept
                ? L("已采用全部差异；仍可点击单个差异撤回。", "All diff changes accepted; click individual tokens to undo.")
                : L("已拒绝全部差异；可重新点击需要采用的差异。", "All diff changes rejected; click individual tokens to re-apply only what you need.");
        }

        /// <summary>
        /// Maps the diff-edited text back onto the native tags and shows it in the target box.
        /// Returns false, after setting a status message and writing a log line, when the mapping
        /// cannot be made; callers then undo their toggles.
        /// </summary>
        private bool TryRenderDiffAdjustedTargetWithNativeTags(string adjustedTarget)
        {
            var selectedFinding = GetSelectedFinding();
            var editorTranslationUnit = ResolveEditorTargetTranslationUnit(selectedFinding);
            // The tag template comes from the editor's translation unit when one resolves, and
            // otherwise from the finding's stored target.
            var currentTarget = editorTranslationUnit == null
                ? selectedFinding?.Target ?? string.Empty
                : SegmentToText(editorTranslationUnit.TargetSegment);

            if (!TryNormalizeSuggestionWithOriginalTags(
                    adjustedTarget,
                    currentTarget,
                    out var normalizedTarget,
                    out var usedFallback,
                    out var reason))
            {
                _statusLabel.Text = L(
                    "Differences 调整无法安全映射回 RWS 原生 Tag，已撤销本次 Diff 选择；需要修改 Tag 时请使用 Trados 原生 TM 界面。",
                    "The Differences adjustment could not be safely mapped back to the RWS native tags, so this diff choice was reverted. Use the Trados native TM view to change tags themselves.");
                _monitorConsole.AppendLog("Differences调整无法安全还原原生Tag：TU " + (selectedFinding?.TuId ?? string.Empty) + "。原因：" + (reason ?? string.Empty));
                return false;
            }

            var selectionStart = _targetTextBox.SelectionStart;
            SetRichTextProjection(
                _targetTextBox,
                TmCleanerSegmentProjectionService.ProjectNativeText(normalizedTarget));
            _targetTextBox.SelectionStart = Math.Max(0, Math.Min(selectionStart, _targetTextBox.TextLength));
            _targetTextBox.SelectionLength = 0;
            // Success through the fallback path is logged so the reshaped tags can be traced to
            // the TU.
            if (usedFallback)
            {
                _monitorConsole.AppendLog("Differences调整已按RWS原生Tag模板还原：TU " + (selectedFinding?.TuId ?? string.Empty) + "。");
            }

            return true;
        }

        /// <summary>
        /// Returns the token-rebuilt suggestion only while the diff session belongs to this
        /// finding, so the user's toggles carry over. Otherwise it returns the finding's stored
        /// suggestion.
        /// </summary>
        private string ResolveSelectedFindingSuggestion(TmCleanerFinding finding)
        {
            var identity = BuildFindingDisplayIdentity(finding);
            if (!string.IsNullOrWhiteSpace(identity) &&
                string.Equals(_diffSessionFindingKey ?? string.Empty, identity, StringComparison.OrdinalIgnoreCase) &&
                _diffVisualTokens != null &&
                _diffVisualTokens.Count > 0)
            {
                return BuildSuggestionFromDiffVisualTokens();
            }

            return finding?.Suggestion ?? string.Empty;
        }

        /// <summary>
        /// Unchanged text is always kept. A removal is kept only when disabled, since rejecting it
        /// keeps the original text, and an addition only when enabled. With Unchanged "colo", Added
        /// "u" and Unchanged "r red", the result is "colour red", or "color red" after the "u" is
        /// clicked off.
        /// </summary>
        private string BuildSuggestionFromDiffVisualTokens()
        {
            if (_diffVisualTokens == null || _diffVisualTokens.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var token in _diffVisualTokens)
            {
                if (token == null || string.IsNullOrEmpty(token.Text))
                {
                    continue;
                }

                if (token.Kind == DiffOpKind.Unchanged ||
                    token.Kind == DiffOpKind.Removed && !token.Enabled ||
                    token.Kind == DiffOpKind.Added && token.Enabled)
                {
                    sb.Append(token.Text);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// A null finding is replaced by an empty one so every field read below is safe. The
        /// analysis summary, when present, takes the place of reasonText as the issue text.
        /// </summary>
        private static string BuildFindingDetailText(
            TmCleanerFinding finding,
            string reasonText,
            string suggestionText,
            bool chinese)
        {
            finding = finding ?? new TmCleanerFinding();
            var category = GetFindingCategory(finding);
            var sourceReasonText = string.IsNullOrWhiteSpace(finding.AnalysisSummary)
                ? (reasonText ?? string.Empty)
                : finding.AnalysisSummary;
            var sb = new StringBuilder();
            sb.AppendLine(chinese ? "错误分析:" : "Error Analysis:");
            sb.AppendLine("[" + finding.Severity + "] " + category + " / " + (finding.RuleId ?? string.Empty));
            var reviewStatusText = BuildFindingReviewStatusText(finding, chinese);
            if (!string.IsNullOrWhiteSpace(reviewStatusText))
            {
                sb.AppendLine(reviewStatusText);
            }
            sb.AppendLine((chinese ? "问题：" : "Issue: ") + (sourceReasonText ?? string.Empty));
            // The structured evidence items are used when any has a description; the single
            // Evidence string is only a fallback.
            var evidenceItems = finding.EvidenceItems == null
                ? new List<TmCleanerEvidenceItem>()
                : finding.EvidenceItems
                    .Where(item =>
                        item != null &&
                        !string.IsNullOrWhiteSpace(item.Description))
                    .ToList();
            if (evidenceItems.Count > 0)
            {
                sb.AppendLine(chinese ? "证据：" : "Evidence:");
                foreach (var evidence in evidenceItems)
                {
                    sb.AppendLine("- " + (evidence.Description ?? string.Empty));
                }
            }
            else if (!string.IsNullOrWhiteSpace(finding.Evidence))
            {
                sb.AppendLine((chinese ? "证据：" : "Evidence: ") + (finding.Evidence ?? string.Empty));
            }

            // The suggested-target section appears only when there is suggestion text.
            if (!string.IsNullOrWhiteSpace(suggestionText))
            {
                sb.AppendLine();
                sb.AppendLine(chinese ? "建议译文:" : "Suggested Target:");
                sb.AppendLine(suggestionText ?? string.Empty);
            }

            sb.AppendLine();
            sb.AppendLine(chinese ? "关联信息:" : "Related Information:");
            sb.AppendLine((chinese ? "内部 TU ID: " : "Internal TU ID: ") + (finding.TuId ?? string.Empty));
            sb.AppendLine("FindingKey: " + (finding.FindingKey ?? string.Empty));
            sb.AppendLine((chinese ? "规则: " : "Rule: ") + (finding.RuleId ?? string.Empty));
            sb.AppendLine((chinese ? "严重级别: " : "Severity: ") + finding.Severity);

            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static string BuildFindingReviewStatusText(TmCleanerFinding finding, bool chinese)
        {
            if (finding == null)
            {
                return string.Empty;
            }

            // Deferred findings get the in-progress note whatever their origin. The confirmed note
            // applies only to reviewed Local QA findings.
            if (finding.ReviewStatus == TmCleanerReviewStatus.Deferred)
            {
                return chinese
                    ? "规则结果复核状态：AI 复核中，仍可人工处理。"
                    : "Rule-finding review: AI review in progress; manual actions remain available.";
            }

            if (finding.ReviewStatus == TmCleanerReviewStatus.Reviewed &&
                string.Equals(finding.Origin ?? string.Empty, "LocalQA", StringComparison.OrdinalIgnoreCase))
            {
                return chinese
                    ? "规则结果复核状态：AI 已确认该问题，建议人工复核后处理。"
                    : "Rule-finding review: AI confirmed this issue; review manually before action.";
            }

            return string.Empty;
        }
        /// <summary>
        /// Reads the current value of each filter and of the sort box, and applies them through the
        /// overload that takes explicit values.
        /// </summary>
        private List<TmCleanerFinding> ApplyFindingFilters(List<TmCleanerFinding> source)
        {
            return ApplyFindingFilters(
                source,
                GetFilterValue(_findingCategoryFilter),
                GetFilterValue(_findingOriginFilter),
                GetFilterValue(_findingIssueFilter),
                GetFilterValue(_findingSeverityFilter),
                GetFilterValue(_findingReviewFilter),
                GetFilterValue(_findingSortBox));
        }
    }
}
