/*
 * Maps a workflow mode string onto one of three fixed values by case-insensitive comparison, so
 * "pureai" becomes "PureAI"; null or unknown values become AllInOne.
 */
namespace IxdeVel.Copilot.TradosStudio
{
    public static class LLMQAWorkflowModes
    {
        public const string PureAi = "PureAI";
        public const string F8RuleQa = "F8RuleQA";
        public const string AllInOne = "AllInOne";

        public static string Normalize(string workflowMode)
        {
            if (string.Equals(workflowMode, PureAi, System.StringComparison.OrdinalIgnoreCase))
            {
                return PureAi;
            }

            if (string.Equals(workflowMode, F8RuleQa, System.StringComparison.OrdinalIgnoreCase))
            {
                return F8RuleQa;
            }

            return AllInOne;
        }
    }
}
