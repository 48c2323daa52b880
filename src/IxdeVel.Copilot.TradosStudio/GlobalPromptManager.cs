/*
 * Assembles the text prompts sent to the language model, in Chinese or English depending on
 * UiLanguageService.IsChinese. BuildPrompt joins four blocks with blank lines: the system role,
 * the user prompt, a runtime block naming the target language, and fixed output rules.
 * BuildExplainPrompt builds a shorter prompt for explaining source text. StripMarkdownWrapper
 * removes code-fence markers from model replies.
 */
using System.Text.RegularExpressions;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class GlobalPromptManager
    {
        public static string BuildPrompt(string userPrompt, string targetLang, string customRole)
        {
            bool isZh = UiLanguageService.IsChinese;

            // A blank customRole falls back to a default role sentence.
            string systemRoleToUse = string.IsNullOrWhiteSpace(customRole)
                ? (isZh ? "你是一位专业的本地化翻译专家。" : "You are a professional localization linguist.")
                : customRole.Trim();

            if (string.IsNullOrWhiteSpace(userPrompt))
            {
                // A blank userPrompt gets that same default sentence, so when both are blank the
                // sentence appears twice in the result.
                userPrompt = isZh ? "你是一位专业的本地化翻译专家。" : "You are a professional localization linguist.";
            }

            string safeLang = string.IsNullOrWhiteSpace(targetLang)
                ? (isZh ? "目标语言" : "target language")
                : targetLang.Trim();

            // The {TargetLang} and {SourceLang} placeholders become generic words, not the actual
            // language. The real target appears only in runtimeConstraints. String.Replace is
            // case-sensitive, so "{targetlang}" is left untouched.
            string replacedUserPrompt = (userPrompt ?? string.Empty)
                .Replace("{TargetLang}", isZh ? "目标语言" : "target language")
                .Replace("{SourceLang}", isZh ? "源语言" : "source language")
                .Trim();

            string replacedSystemRole = (systemRoleToUse ?? string.Empty)
                .Replace("{TargetLang}", isZh ? "目标语言" : "target language")
                .Replace("{SourceLang}", isZh ? "源语言" : "source language")
                .Trim();
            // Runs after placeholder replacement on both blocks, so tag-like examples in user text
            // never reach the model. This matches rule 2 of the fixed constraints.
            replacedUserPrompt = HideTagPlaceholderExamples(replacedUserPrompt, isZh);
            replacedSystemRole = HideTagPlaceholderExamples(replacedSystemRole, isZh);

            string runtimeConstraints = isZh
                ? "【运行时约束（后端注入）】：\n" +
                  "- 目标语言：" + safeLang + "\n" +
                  "- 仅输出目标语言文本，不要解释。"
                : "[Runtime constraints injected by plugin]\n" +
                  "- Target language: " + safeLang + "\n" +
                  "- Output target-language text only. Do not explain.";

            string antiLeakConstraints = isZh
                ? "【系统级强制指令 - 不可违反】：\n" +
                  "1. 【语言铁律】：你必须且只能输出目标语言文本。\n" +
                  "2. 【格式边界】：内联格式和 Trados 标签由插件本地恢复；不要输出任何标签、占位符、XML/HTML 或技术标记。\n" +
                  "3. 【输出纯净】：只输出最终译文，不要解释，不要回显指令，不要使用 Markdown 代码块。\n" +
                  "4. 【格式铁律】：直接输出纯文本。"
                : "[Non-negotiable system constraints]\n" +
                  "1. Output only target-language text.\n" +
                  "2. Inline formatting and Trados tags are restored locally by the plugin; do not output tags, placeholders, XML/HTML, or technical markup.\n" +
                  "3. Output the final translation only. Do not explain, repeat instructions, or use Markdown code blocks.\n" +
                  "4. Output plain text.";

            // Role first and fixed constraints last, each block separated by one blank line.
            return replacedSystemRole + "\n\n" +
                   replacedUserPrompt + "\n\n" +
                   runtimeConstraints + "\n\n" +
                   antiLeakConstraints;
        }

        public static string BuildPrompt(string userPrompt, string targetLang)
        {
            return BuildPrompt(userPrompt, targetLang, string.Empty);
        }

        private static string HideTagPlaceholderExamples(string text, bool chinese)
        {
            // Null or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            string replacement = chinese ? "内联格式标记" : "inline-format marker";
            // Matches "[#TAG…#]" and "[#/TAG…#]" in any letter case. For example "Keep [#TAG1#]
            // here" becomes "Keep inline-format marker here".
            return Regex.Replace(text, @"\[#/?TAG[^\]]*#\]", replacement, RegexOptions.IgnoreCase);
        }

        public static string BuildExplainPrompt(string userPrompt)
        {
            bool isZh = UiLanguageService.IsChinese;
            if (string.IsNullOrWhiteSpace(userPrompt))
            {
                userPrompt = isZh
                    ? "你是一个简洁的原文解释助手。请用一句大白话解释原文核心意思。"
                    : "You are a concise source-text explainer. Explain the core meaning in one short sentence.";
            }

            // In this prompt {TargetLang} means the UI language, not the translation target.
            string replacedUserPrompt = (userPrompt ?? string.Empty)
                .Replace("{TargetLang}", isZh ? "界面语言" : "UI language")
                .Replace("{SourceLang}", isZh ? "源语言" : "source language")
                .Trim();

            // The output language follows the UI language: Simplified Chinese when the UI is
            // Chinese, English otherwise.
            string outputConstraints = isZh
                ? "【运行时约束（后端注入）】：\n" +
                  "- 输出语言：简体中文。\n" +
                  "- 解释原文含义，不要改写译文，不要输出 Markdown。"
                : "[Runtime constraints injected by plugin]\n" +
                  "- Output language: English.\n" +
                  "- Explain the source meaning. Do not rewrite the translation and do not use Markdown.";

            return replacedUserPrompt + "\n\n" + outputConstraints;
        }

        public static string StripMarkdownWrapper(string rawContent)
        {
            if (string.IsNullOrWhiteSpace(rawContent))
            {
                return rawContent;
            }

            // The tagged fences are removed before the bare "```". Otherwise "json" or "xml" would
            // be left behind. Only lowercase and all-caps tags are covered, so "```Json" leaves
            // "Json". A reply like "```json\n{…}\n```" becomes "{…}". Fences inside the content
            // are removed as well.
            return rawContent
                .Replace("```json", "")
                .Replace("```JSON", "")
                .Replace("```xml", "")
                .Replace("```XML", "")
                .Replace("```html", "")
                .Replace("```HTML", "")
                .Replace("```", "")
                .Trim();
        }
    }
}
