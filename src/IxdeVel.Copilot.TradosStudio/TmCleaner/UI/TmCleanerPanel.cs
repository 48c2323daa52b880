/*
 * Defines a holder for a list's selected index, top visible index and item key, and a Label whose
 * Text setter passes each assigned value through an optional translator before storing it, so the
 * getter returns the translated text.
 */
using System;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio.TmCleaner.Infrastructure;

namespace IxdeVel.Copilot.TradosStudio.TmCleaner.UI
{
    internal sealed class FindingListNavigationState
    {
        public int SelectedIndex { get; set; }
        public int TopIndex { get; set; }
        public string FindingKey { get; set; }
    }

    internal sealed class TmCleanerRuntimeLocalizedLabel : Label
    {
        public Func<string, string> TextTranslator { get; set; }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = Translate(value); }
        }

        /// <summary>
        /// Null becomes empty. With no translator, or when the translator throws, the input is
        /// stored unchanged, so a failing translator never breaks a Text assignment.
        /// </summary>
        private string Translate(string value)
        {
            string input = value ?? string.Empty;
            try
            {
                return TextTranslator == null ? input : TextTranslator(input);
            }
            catch
            {
                return input;
            }
        }
    }
}
