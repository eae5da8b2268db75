using System.Collections.Generic;
using UnityEngine;

namespace War.Script
{
    /// <summary>
    /// The game's texts, from the language table in Resources/i18n; a key with no text is shown as
    /// itself.
    /// </summary>
    public static class I18NManager
    {
        private static Dictionary<string, object> texts;

        public static string GetText(string key)
        {
            if (texts == null)
            {
                var table = Resources.Load<TextAsset>("i18n");
                texts = table != null ? (Dictionary<string, object>)MiniJSON.Json.Deserialize(table.text) : new Dictionary<string, object>();
            }
            object text;
            return texts.TryGetValue(key, out text) ? (string)text : key;
        }
    }
}
