// Stand-in helper (not part of the Trados Studio SDK): the add-in's callers only open existing .sdltm
// files, so making a new one for tries and tests goes through this class.
using System;
using System.IO;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;

namespace Sdl.StandIn
{
    public static class SdltmFile
    {
        /// <summary>Creates an empty .sdltm with one language direction and opens it.</summary>
        public static FileBasedTranslationMemory Create(string path, string sourceCultureName, string targetCultureName, string name = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (File.Exists(path))
            {
                throw new IOException("File already exists: " + path);
            }

            SdltmStorage.Create(path, string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name,
                sourceCultureName, targetCultureName, Environment.UserName);
            return new FileBasedTranslationMemory(path);
        }

        /// <summary>Adds a unit to the TM's (first) direction and returns its token.</summary>
        public static PersistentObjectToken AddTranslationUnit(FileBasedTranslationMemory tm, Segment source, Segment target)
        {
            var direction = tm.LanguageDirection ?? tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
            var unit = new TranslationUnit(source, target);
            var error = unit.Validate();
            if (error != ErrorCode.OK)
            {
                throw new ArgumentException("Invalid translation unit: " + error);
            }

            var dir = (FileBasedTranslationMemoryLanguageDirection)direction;
            return SdltmStorage.Insert(tm.FilePath, dir.DirectionId, unit, tm.UserName ?? Environment.UserName);
        }

        /// <summary>Adds a unit from plain text (no tags).</summary>
        public static PersistentObjectToken AddTranslationUnit(FileBasedTranslationMemory tm, string source, string target)
        {
            var direction = tm.LanguageDirection ?? tm.GetLanguageDirection(tm.SupportedLanguageDirections[0]);
            var sourceSegment = new Segment(direction.SourceLanguage);
            sourceSegment.Add(source);
            var targetSegment = new Segment(direction.TargetLanguage);
            targetSegment.Add(target);
            return AddTranslationUnit(tm, sourceSegment, targetSegment);
        }
    }
}
