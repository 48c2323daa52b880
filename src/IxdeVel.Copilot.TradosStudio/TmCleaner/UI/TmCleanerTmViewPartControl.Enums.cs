/*
 * Declares five private int-backed enums nested in the partial control class, so they are visible
 * only inside that class; each numbers its members explicitly from zero.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.Desktop.IntegrationApi.Interfaces;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    public sealed partial class TmCleanerTmViewPartControl : UserControl, IUIControl, IDisposable
    {
        /// <summary>
        /// An unset field or default value of this type reads as Unchanged, because that member
        /// holds zero.
        /// </summary>
        private enum DiffOpKind : int
        {
            Unchanged = 0,
            Removed = 1,
            Added = 2
        }

        private enum FindingReviewBucket : int
        {
            All = 0,
            HumanTodo = 1,
            AiReviewing = 2,
            AiConfirmed = 3,
            RulePendingReview = 4,
            DirectAiFindings = 5
        }

        /// <summary>
        /// There are only two members; casting another int, such as 2, gives an undefined value
        /// rather than throwing.
        /// </summary>
        private enum RevisionExportScope : int
        {
            WholeTm = 0,
            CurrentCheck = 1
        }

        private enum TmCleanerPendingReviewState : int
        {
            None = 0,
            Checking = 1,
            Passed = 2,
            Failed = 3
        }

        /// <summary>
        /// An unset choice reads as Full, not Cancel, because Full holds zero.
        /// </summary>
        private enum WritebackBackupChoice : int
        {
            Full = 0,
            Lightweight = 1,
            Cancel = 2
        }
    }
}
