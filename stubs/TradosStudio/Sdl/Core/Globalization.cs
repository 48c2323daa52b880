// Stand-in for the Trados Studio SDK (Sdl.Core.Globalization), written from the add-in's callers; not the vendor's code.
using System;
using System.Globalization;

namespace Sdl.Core.Globalization
{
    /// <summary>Confirmation status of a segment, as the add-in's settings name them.</summary>
    public enum ConfirmationLevel
    {
        Unspecified,
        Draft,
        Translated,
        RejectedTranslation,
        ApprovedTranslation,
        RejectedSignOff,
        ApprovedSignOff
    }

    /// <summary>A project/file language: a culture with a display name.</summary>
    public class Language
    {
        public Language(CultureInfo culture)
        {
            CultureInfo = culture ?? CultureInfo.InvariantCulture;
        }

        public Language(string cultureName)
            : this(CreateCulture(cultureName))
        {
        }

        public CultureInfo CultureInfo { get; private set; }

        public string DisplayName => CultureInfo.DisplayName;

        public override string ToString()
        {
            return CultureInfo.Name;
        }

        private static CultureInfo CreateCulture(string name)
        {
            try
            {
                return new CultureInfo(name ?? string.Empty);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }
}
