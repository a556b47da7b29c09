/*
 * Exposes a static language-change event and a lookup that returns its key unchanged; Localized
 * components subscribe to the event and resolve their keys through the lookup.
 */
using System;
using UnityEngine;

namespace TeldeTix
{
    public sealed class LocalizationProvider : Singleton<LocalizationProvider>
    {
        public static event Action CurrentLanguageChanged;
        private const TranslationUnitSeparatorType TranslationUnitSeparator = TranslationUnitSeparatorType.NewLineComment;

        public static string GetLocalizedValue(string key)
        {
            return key;
        }

        private enum TranslationUnitSeparatorType
        {
            NewLineComment,
            BlankLine,
        }
    }
}
