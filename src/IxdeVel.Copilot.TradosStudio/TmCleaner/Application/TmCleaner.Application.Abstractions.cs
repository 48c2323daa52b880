/*
 * Two plain data holders whose only behavior is in their constructors: a project validation
 * outcome and the context of one working session.
 */
using System;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Contracts;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.Application
{
    public sealed class TmCleanerProjectValidationResult
    {
        /// <summary>
        /// Starts valid with empty lists. IsValid is a separate flag, so code that adds to Errors
        /// must also set IsValid to false itself.
        /// </summary>
        public TmCleanerProjectValidationResult() { Warnings = new System.Collections.Generic.List<string>(); Errors = new System.Collections.Generic.List<string>(); IsValid = true; }

        public bool IsValid { get; set; }
        public System.Collections.Generic.List<string> Warnings { get; set; }
        public System.Collections.Generic.List<string> Errors { get; set; }
    }

    public sealed class TmCleanerSessionContext
    {
        /// <summary>
        /// Strings start empty rather than null, so readers can compare or join them without null
        /// checks.
        /// </summary>
        public TmCleanerSessionContext() { ProjectPath = string.Empty; UserName = string.Empty; StartedAtUtc = DateTime.UtcNow; IsDirty = false; }

        public string ProjectPath { get; set; }
        public string UserName { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public bool IsDirty { get; set; }
    }
}
