/*
 * Builds a translation store from every *.json file at the top level of the language folder,
 * skipping the two resize rule files. Each file is deserialized as TranslationData and added with
 * the given scoping flag. A file that fails to load is logged and skipped, and a missing folder
 * yields an empty store.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using WKLoc.Core;

namespace WKLoc.Loc
{
    public static class TranslationLoader
    {
        /// <summary>
        /// These names are compared case-insensitively, so "Resize_Rules.json" is skipped too.
        /// </summary>
        private static readonly string[] NonTranslation = { "interface_resizer.json", "resize_rules.json" };

        public static TranslationStore ReadAll(string langDir, ManualLogSource log, bool scoping)
        {
            var store = new TranslationStore(log: log.LogWarning);
            if (!Directory.Exists(langDir)) { log.LogWarning("Lang dir not found: " + langDir); return store; }
            foreach (var file in Directory.GetFiles(langDir, "*.json"))
            {
                var name = Path.GetFileName(file);
                var ignore = false;
                foreach (var skip in NonTranslation)
                    if (name.Equals(skip, StringComparison.OrdinalIgnoreCase)) ignore = true;
                if (ignore) continue;
                try
                {
                    var data = JsonConvert.DeserializeObject<TranslationData>(File.ReadAllText(file));
                    // A file containing only JSON null deserializes to null and is silently
                    // ignored.
                    if (data != null) store.Add(data, scoping);
                }
                catch (Exception e) { log.LogError("Failed to load " + name + ": " + e.Message); }
            }
            log.LogInfo(string.Format("Loaded {0} exact, {1} regex from {2}", store.ExactCount, store.RegexCount, langDir));
            return store;
        }
    }
}
