/*
 * Reads members of objects whose types are known only at runtime, giving a fallback instead of
 * throwing when a member is absent or of another type.
 */
using System;

namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        #region Private Methods
        /// <summary>
        /// Tries a public property first, then a public field of the same name; a null value or a
        /// non-bool member yields defaultValue.
        /// </summary>
        private static bool TryGetDynamicBool(dynamic value, string memberName, bool defaultValue)
        {
            try
            {
                var member = value?.GetType().GetProperty(memberName)?.GetValue(value, null);
                if (member is bool b) return b;
            }
            catch { }
            try
            {
                var field = value?.GetType().GetField(memberName)?.GetValue(value);
                if (field is bool fb) return fb;
            }
            catch { }
            return defaultValue;
        }

        private static Uri TryGetTranslationProviderUri(dynamic providerReference)
        {
            try
            {
                // A missing Uri member makes the dynamic binder throw, which the catch turns into
                // null; a non-Uri value also gives null.
                return providerReference?.Uri as Uri;
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
