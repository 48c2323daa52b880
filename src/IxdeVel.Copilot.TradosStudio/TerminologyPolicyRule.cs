/*
 * Pairs one source term with a list of target terms; both properties start null.
 */
using System.Collections.Generic;

namespace IxdeVel.Copilot.TradosStudio
{
    public sealed class TerminologyPolicyRule
    {
        public string SourceTerm { get; set; }
        public List<string> TargetTerms { get; set; }
    }
}
