/*
 * Turns a comma-separated list of name:number pairs into a case-insensitive dictionary, skipping
 * malformed entries, letting a later duplicate name overwrite an earlier one and clamping negative
 * numbers to zero.
 */
using System;
using System.Collections.Generic;

namespace MahoragaLC.Config
{
    public static class MoonRarityParser
    {
        public static Dictionary<string, int> Parse(string raw)
        {
            var result = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return result;

            foreach (string entry in raw.Split(
                         ',', StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = entry.Trim();
                // The last colon splits the pair, so "a:b:5" gives key "a:b" and value 5, while
                // ":5" or "a:" is skipped.
                int colon = trimmed.LastIndexOf(':');
                if (colon <= 0 || colon >= trimmed.Length - 1) continue;

                string key = trimmed.Substring(0, colon).Trim();
                string number = trimmed.Substring(colon + 1).Trim();
                if (key.Length == 0 ||
                    !int.TryParse(number, out int value))
                    continue;

                result[key] = Math.Max(0, value);
            }

            return result;
        }
    }
}
