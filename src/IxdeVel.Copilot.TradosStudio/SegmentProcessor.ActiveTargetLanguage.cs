/*
 * Picks the target language for the active document, preferring the project's own target-language
 * object whose culture name matches the active file's, then the active file's language, then a
 * sole project target. Each step reads dynamic members inside its own try/catch, so a throwing
 * member drops to the next step.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Sdl.Core.Globalization;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        private static object ResolveActiveProjectTargetLanguage(dynamic document, dynamic projectInfo)
        {
            // Keeps "unknown" if any lookup throws, since the assignment comes last; a null
            // culture name leaves null instead, and both are rejected below.
            string activeCode = "unknown";
            try
            {
                var activeFile = document?.ActiveFile;
                var lang = activeFile?.Language;
                var cul = lang?.CultureInfo;
                activeCode = cul?.Name;
            }
            catch { }

            // 如果活动文件匹配某个项目目标语言，直接返回它（优先）
            try
            {
                // Culture names compare case-insensitively, so "de-DE" matches "de-de".
                if (!string.IsNullOrWhiteSpace(activeCode) && !string.Equals(activeCode, "unknown", StringComparison.OrdinalIgnoreCase)
                    && projectInfo?.TargetLanguages != null)
                {
                    foreach (var tl in projectInfo.TargetLanguages)
                    {
                        string tlCode = tl?.CultureInfo?.Name;
                        if (string.Equals(tlCode, activeCode, StringComparison.OrdinalIgnoreCase))
                            return tl;
                    }
                }
            }
            catch { }

            try
            {
                // A null language here is still returned, so the single-target step runs only when
                // this access throws.
                return document?.ActiveFile?.Language;
            }
            catch
            {
                // Ignore fallback failures.
            }

            try
            {
                // Used only when exactly one target exists, so nothing is guessed among several.
                if (projectInfo?.TargetLanguages != null && projectInfo.TargetLanguages.Length == 1)
                    return projectInfo.TargetLanguages[0];
            }
            catch
            {
                // Ignore fallback failures.
            }

            return null;
        }
    }
}
