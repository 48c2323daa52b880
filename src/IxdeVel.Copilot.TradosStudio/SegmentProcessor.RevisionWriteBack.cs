/*
 * Rebuilds a segment pair's target from a diff string by turning `<ins>`/`<del>` markers into
 * revision markers, `[#TAGn#]` placeholders into cloned tags, and everything else into text. A
 * stack of containers makes later content nest inside the innermost open revision or tag.
 * Protected tags are captured and the old target is cloned before the target is cleared.
 * Afterwards the rebuilt target, those tags and that backup go to `ValidateOrRestore`. `Tokenize`
 * separately splits text into placeholders, words, whitespace runs and single characters.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// 句段处理器类，负责处理与句段相关的操作
    /// </summary>
    public partial class SegmentProcessor
    {
        // 将diff字符串添加到目标片段中，带有修订标记
        private void AppendRevisionToTargetSegment(dynamic document, ISegmentPair segmentPair, string diffString)
        {
            // This check runs before anything is captured or cleared, so a skipped writeback
            // leaves the target exactly as it was.
            if (ShouldSkipEditorWriteback(segmentPair, diffString, out string skipReason))
            {
                ShowUnsafeWritebackSkippedMessage(skipReason);
                return;
            }

            var itemFactory = document.ItemFactory;
            var protectedTags = IxdeVelTagProtection.Capture(
                IxdeVelTagProtection.SelectExpectedTagContainer(segmentPair));

            // 备份并清除旧的目标内容
            var oldTarget = IxdeVelTagProtection.CloneItems(segmentPair.Target);
            // Clearing comes after the clone so `oldTarget` still holds the previous content for
            // the later validation step.
            segmentPair.Target.Clear();

            // 更完善的解析模式，补充对更多XML标签的支持
            string pattern = @"(<ins>|</ins>|<del>|</del>|\[#TAG\d+#\]|\[#/TAG#\])";
            // Because the pattern is one capturing group, `Regex.Split` keeps the delimiters. For
            // example, "a<ins>b</ins>" yields "a", "<ins>", "b", "</ins>", "", and the empty piece
            // is skipped below.
            string[] parts = Regex.Split(diffString, pattern);

            // The target sits at the bottom of the stack. Every pop below requires `Count > 1`, so
            // the root is never popped and stray closers are simply ignored.
            var containerStack = new Stack<IAbstractMarkupDataContainer>();
            containerStack.Push(segmentPair.Target);

            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;

                if (part == "<ins>")
                {
                    // 插入标记开始
                    var insRevProps = itemFactory.PropertiesFactory.CreateRevisionProperties(RevisionType.Insert);
                    // The configuration is reloaded for each marker, and every marker is stamped
                    // with the current local time.
                    insRevProps.Author = SettingsManager.LoadConfig().RevisionAuthor;
                    insRevProps.Date = DateTime.Now;
                    var insMarker = (IRevisionMarker)itemFactory.CreateRevision(insRevProps);
                    AddMarkupData(containerStack.Peek(), insMarker);
                    // Pushing the marker makes the following text and tags become its children
                    // until `</ins>` pops it.
                    containerStack.Push(insMarker);
                }
                else if (part == "</ins>")
                {
                    // 插入标记结束
                    if (containerStack.Count > 1 && containerStack.Peek() is IRevisionMarker)
                        containerStack.Pop();
                }
                else if (part == "<del>")
                {
                    // 删除标记开始
                    var delRevProps = itemFactory.PropertiesFactory.CreateRevisionProperties(RevisionType.Delete);
                    delRevProps.Author = SettingsManager.LoadConfig().RevisionAuthor;
                    delRevProps.Date = DateTime.Now;
                    var delMarker = (IRevisionMarker)itemFactory.CreateRevision(delRevProps);
                    AddMarkupData(containerStack.Peek(), delMarker);
                    containerStack.Push(delMarker);
                }
                else if (part == "</del>")
                {
                    // 删除标记结束
                    if (containerStack.Count > 1 && containerStack.Peek() is IRevisionMarker)
                        containerStack.Pop();
                }
                else if (part.StartsWith("[#TAG") && _tagDict.ContainsKey(part))
                {
                    // 直接从传入的 _tagDict 获取对应的标记数据，避免错误解析
                    var tag = (IAbstractMarkupData)_tagDict[part].Clone();
                    // Each occurrence gets its own clone, so repeated placeholders never share one
                    // item and the `_tagDict` entries stay unattached.
                    AddMarkupData(containerStack.Peek(), tag);
                    // 如果是带子项的标签，则入栈
                    if (tag is IAbstractMarkupDataContainer tagContainer)
                        containerStack.Push(tagContainer);
                }
                else if (part == "[#/TAG#]")
                {
                    // 标签结束
                    if (containerStack.Count > 1 && containerStack.Peek() != null && !(containerStack.Peek() is IRevisionMarker))
                        containerStack.Pop();
                }
                else
                {
                    // 普通文本片段
                    var text = itemFactory.PropertiesFactory.CreateTextProperties(part);
                    // A placeholder that is not a key in `_tagDict` also lands here and is written
                    // as literal text.
                    AddMarkupData(containerStack.Peek(), (IAbstractMarkupData)itemFactory.CreateText(text));
                }
            }

            if (!IxdeVelTagProtection.ValidateOrRestore(
                protectedTags,
                segmentPair.Target,
                oldTarget,
                out string tagValidationMessage))
            {
                ShowUnsafeWritebackSkippedMessage(tagValidationMessage);
                // The segment pair is still pushed to the document on failure, so it shows
                // whatever target content `ValidateOrRestore` left.
                document.UpdateSegmentPair(segmentPair);
                return;
            }

            // 更新segmentPair的目标内容
            document.UpdateSegmentPair(segmentPair);
        }

        // 将XML标签转换为占位符
        private List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(text)) return tokens;

            // 使用正则表达式匹配XML标签和普通文本
            string pattern = @"(\[#TAG\d+#\]|\[#/TAG#\]|[a-zA-Z0-9_]+|\s+|.)"; //这样写是为了将每个标签、单词、空格和单个字符都作为一个整体提取出来

            // The pattern tries alternatives in order. "Hi [#TAG1#]x-y" gives "Hi", " ",
            // "[#TAG1#]", "x", "-", "y". `Singleline` lets `.` also match newline characters.
            var matches = Regex.Matches(text, pattern, RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                if (!string.IsNullOrEmpty(match.Value))
                {
                    tokens.Add(match.Value);
                }
            }

            return tokens;
        }
    }
}
