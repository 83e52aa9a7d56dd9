/*
 * Builds and normalises builder keys made of a name plus an optional player id. A key counts as
 * player-scoped when its second underscore-separated segment parses as a long. GetBuilderKey
 * appends the id only to unscoped names. Canonicalize collapses repeated id segments.
 * ChooseCanonical reduces a set of keys to one by canonicalising them and preferring scoped keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantumCarpentry
{
    internal static class BuilderKeyPolicy
    {
        internal static string GetBuilderKey(string builderName, long playerId, bool usePlayerScope)
        {
            // With scoping off, or for a null or blank name, the input comes back unchanged, null
            // included.
            if (!usePlayerScope || string.IsNullOrWhiteSpace(builderName))
                return builderName;

            string canonical = Canonicalize(builderName);
            // For example, "Robin" with id 42 gives "Robin_42", while "Robin_42" is returned as is
            // rather than becoming "Robin_42_42".
            return IsPlayerScoped(canonical)
                ? canonical
                : $"{canonical}_{playerId}";
        }

        internal static string Canonicalize(string builderKey)
        {
            if (!IsPlayerScoped(builderKey))
                return builderKey;

            string[] parts = builderKey.Split('_');
            // Segments after the id that repeat it are dropped. For example, "Robin_42_42_x"
            // splits to [Robin, 42, 42, x]; index stops at 3, and the result is "Robin_42_x".
            int index = 2;
            while (index < parts.Length && string.Equals(parts[index], parts[1], StringComparison.Ordinal))
                ++index;

            return string.Join("_", parts.Take(2).Concat(parts.Skip(index)));
        }

        internal static string ChooseCanonical(IEnumerable<string> builderKeys)
        {
            string[] keys = (builderKeys ?? Enumerable.Empty<string>())
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(Canonicalize)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            // Among scoped keys, the shortest wins, with ordinal order breaking ties. If no key is
            // scoped, the same ordering runs over all keys. Empty or null input yields null.
            return keys
                .Where(IsPlayerScoped)
                .OrderBy(key => key.Length)
                .ThenBy(key => key, StringComparer.Ordinal)
                .FirstOrDefault()
                ?? keys.OrderBy(key => key.Length).ThenBy(key => key, StringComparer.Ordinal).FirstOrDefault();
        }

        internal static bool IsPlayerScoped(string builderKey)
        {
            if (string.IsNullOrWhiteSpace(builderKey))
                return false;

            string[] parts = builderKey.Split('_');
            // "Robin" has one segment and is not scoped. "My_Builder_7" is not scoped either,
            // because its second segment is "Builder".
            return parts.Length >= 2 && long.TryParse(parts[1], out _);
        }
    }
}
