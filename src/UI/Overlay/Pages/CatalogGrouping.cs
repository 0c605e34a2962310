/*
 * Splits a sequence into category groups. The groups keep the order in which each category first
 * appears, and the items in each group keep their input order. Categories are trimmed and then
 * compared ordinally, so a difference in case makes a separate group.
 */
using System;
using System.Collections.Generic;

namespace pdComp.UI.Overlay.Pages
{
    internal static class CatalogGrouping
    {
        /// <summary>
        /// The dictionary gives each category's position in the list while the list keeps the
        /// order; for example, items in categories A, B, A yield [A: 2 items, B: 1 item]. Null
        /// items give an empty list.
        /// </summary>
        public static List<(string Category, List<T> Items)> ByJsonCategoryOrder<T>(IEnumerable<T> items, Func<T, string> categorySelector, string fallbackCategory = "Other")
        {
            var groups = new List<(string Category, List<T> Items)>();
            var indexByCategory = new Dictionary<string, int>(StringComparer.Ordinal);

            if (items == null)
            {
                return groups;
            }

            foreach (T item in items)
            {
                string category = NormalizeCategory(categorySelector(item), fallbackCategory);
                if (!indexByCategory.TryGetValue(category, out int index))
                {
                    index = groups.Count;
                    indexByCategory[category] = index;
                    groups.Add((category, new List<T>()));
                }

                groups[index].Items.Add(item);
            }

            return groups;
        }

        /// <summary>
        /// A blank category takes the fallback, and a blank fallback becomes "Other".
        /// </summary>
        private static string NormalizeCategory(string category, string fallbackCategory)
        {
            if (!string.IsNullOrWhiteSpace(category))
            {
                return category.Trim();
            }

            return string.IsNullOrWhiteSpace(fallbackCategory) ? "Other" : fallbackCategory.Trim();
        }
    }
}
