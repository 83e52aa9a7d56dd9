/*
 * Hides everything standing on frozen plot rows of a farm (objects, terrain features, animals,
 * resource clumps, large terrain features and furniture) and puts it back on Dispose. It does this
 * by editing the net containers' private storage directly rather than through their public
 * methods. Each mask step registers an undo action in a SharedScope kept per Farm in a weak table.
 * Nested scopes on the same farm only add a lease, and the last Dispose runs the undo actions in
 * reverse. Undo also discards entries placed on frozen tiles in the meantime and drops the
 * outgoing change records queued for those keys since masking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace QuantumFarm
{
    internal sealed class MainFarmProgressionScope : IDisposable
    {
        /// <summary>
        /// Keyed weakly by Farm, so an entry does not keep a farm alive; every read and write of it
        /// happens inside a lock on this table.
        /// </summary>
        private static readonly ConditionalWeakTable<Farm, SharedScope> activeScopes = new();
        private readonly Farm farm;
        /// <summary>
        /// Stays null when the constructor returns early, which turns Dispose into a no-op for that
        /// scope.
        /// </summary>
        private readonly SharedScope shared;
        private bool disposed;

        /// <summary>
        /// True when each of the three field dictionaries has a reassignment entry for exactly its
        /// keys. Masking indexes reassigns by every frozen key, so a farm failing this check would
        /// throw KeyNotFoundException there.
        /// </summary>
        internal static bool HasConsistentDictionaryMetadata(Farm farm) =>
            farm != null
            && HasMatchingReassignments(farm.netObjects)
            && HasMatchingReassignments(farm.terrainFeatures)
            && HasMatchingReassignments(farm.animals);

        private static bool HasMatchingReassignments<T, TField>(NetVector2Dictionary<T, TField> values)
            where TField : NetField<T, TField>, new()
        {
            var reassignments = DictionaryStorage<Vector2, TField>.Reassigns(values);
            // Equal counts plus every field key being present means the two key sets are
            // identical.
            return values.FieldDict.Count == reassignments.Count && values.FieldDict.Keys.All(reassignments.ContainsKey);
        }

        private static bool HasMatchingReassignments<T, TField>(NetLongDictionary<T, TField> values)
            where TField : NetField<T, TField>, new()
        {
            var reassignments = DictionaryStorage<long, TField>.Reassigns(values);
            return values.FieldDict.Count == reassignments.Count && values.FieldDict.Keys.All(reassignments.ContainsKey);
        }

        /// <summary>
        /// A null farm, a null set or an empty set leaves the scope inert. Otherwise only the first
        /// scope for a farm does the masking; later scopes just take a lease, and their own
        /// frozenPlots is not applied.
        /// </summary>
        internal MainFarmProgressionScope(Farm farm, ISet<int> frozenPlots)
        {
            if (farm is null || frozenPlots is null || frozenPlots.Count == 0)
                return;

            this.farm = farm;
            lock (activeScopes)
            {
                if (activeScopes.TryGetValue(farm, out shared!))
                {
                    shared.Leases++;
                    return;
                }

                shared = new();
                activeScopes.Add(farm, shared);
                // If any mask step throws, the undo actions registered so far are run and the
                // table entry is removed, so the farm is not left half-masked under a stale scope.
                try
                {
                    MaskDictionary(farm.netObjects, tile => RepeatingDayPolicy.IsFrozenPlotTile((int)tile.Y, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, frozenPlots));
                    MaskDictionary(farm.terrainFeatures, tile => RepeatingDayPolicy.IsFrozenPlotTile((int)tile.Y, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, frozenPlots));
                    // Animals are chosen by the tile they stand on, since this dictionary is keyed
                    // by a long id rather than a position.
                    MaskDictionary(farm.animals, animal => animal is not null && RepeatingDayPolicy.IsFrozenPlotTile((int)animal.Tile.Y, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, frozenPlots));
                    MaskCollection(farm.resourceClumps, clump => clump is not null && RepeatingDayPolicy.IsFrozenPlotTile((int)clump.Tile.Y, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, frozenPlots));
                    MaskCollection(farm.largeTerrainFeatures, feature => feature is not null && RepeatingDayPolicy.IsFrozenPlotTile((int)feature.Tile.Y, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, frozenPlots));
                    MaskCollection(farm.furniture, furniture => furniture is not null && RepeatingDayPolicy.IsFrozenPlotTile((int)furniture.TileLocation.Y, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, frozenPlots));
                }
                catch
                {
                    RestoreAndRelease();
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes frozen entries straight from FieldDict and dictReassigns instead of calling the
        /// dictionary's Remove. It snapshots the pending outgoing changes first so undo can tell
        /// which records appeared later.
        /// </summary>
        private void MaskDictionary<T, TField>(NetVector2Dictionary<T, TField> values, Func<Vector2, bool> frozen)
            where TField : NetField<T, TField>, new()
        {
            var fields = values.FieldDict;
            var reassigns = DictionaryStorage<Vector2, TField>.Reassigns(values);
            var outgoingBefore = DictionaryStorage<Vector2, TField>.OutgoingChanges(values).Cast<object>().ToArray();
            var hidden = values.Pairs
                .Where(pair => frozen(pair.Key))
                .Select(pair => new HiddenField<Vector2, TField>(pair.Key, fields[pair.Key], reassigns[pair.Key]))
                .ToArray();
            foreach (var (id, _, _) in hidden)
            {
                fields.Remove(id);
                reassigns.Remove(id);
            }

            shared.Restore.Add(() =>
            {
                // Any key on a frozen tile at this point was put there while masking was active,
                // because the original ones were taken out.
                var liveAddedSlots = fields.Keys
                    .Where(frozen)
                    .ToArray();
                foreach (var id in liveAddedSlots)
                {
                    // A key known to dictReassigns is removed through the dictionary's own Remove;
                    // a key absent there is dropped from FieldDict only.
                    if (reassigns.ContainsKey(id))
                        values.Remove(id);
                    else
                        fields.Remove(id);
                }

                var restoredSlots = new HashSet<Vector2>(hidden.Select(entry => entry.Key).Concat(liveAddedSlots));
                // Change records queued since the snapshot for hidden or live-added keys are
                // discarded, including any that the Remove calls just above produced.
                DictionaryStorage<Vector2, TField>.RemoveNewOutgoingChanges(values, outgoingBefore, restoredSlots.Contains);
                foreach (var (id, field, reassign) in hidden)
                {
                    // Originals are reinserted last so the cleanup above cannot remove them again.
                    reassigns[id] = reassign;
                    fields[id] = field;
                }
            });
        }

        /// <summary>
        /// Same steps as the Vector2 version, except frozen is tested on the value, so entries are
        /// chosen by where the animal currently stands.
        /// </summary>
        private void MaskDictionary<T, TField>(NetLongDictionary<T, TField> values, Func<T, bool> frozen)
            where TField : NetField<T, TField>, new()
        {
            var fields = values.FieldDict;
            var reassigns = DictionaryStorage<long, TField>.Reassigns(values);
            var outgoingBefore = DictionaryStorage<long, TField>.OutgoingChanges(values).Cast<object>().ToArray();
            var hidden = values.Pairs
                .Where(pair => frozen(pair.Value))
                .Select(pair => new HiddenField<long, TField>(pair.Key, fields[pair.Key], reassigns[pair.Key]))
                .ToArray();
            foreach (var (id, _, _) in hidden)
            {
                fields.Remove(id);
                reassigns.Remove(id);
            }

            shared.Restore.Add(() =>
            {
                // An animal that moved onto a frozen tile during masking matches here too and is
                // removed.
                var liveAddedSlots = values.Pairs
                    .Where(pair => frozen(pair.Value))
                    .Select(pair => pair.Key)
                    .ToArray();
                foreach (var id in liveAddedSlots)
                {
                    if (reassigns.ContainsKey(id))
                        values.Remove(id);
                    else
                        fields.Remove(id);
                }

                var restoredSlots = new HashSet<long>(hidden.Select(entry => entry.Key).Concat(liveAddedSlots));
                DictionaryStorage<long, TField>.RemoveNewOutgoingChanges(values, outgoingBefore, restoredSlots.Contains);
                foreach (var (id, field, reassign) in hidden)
                {
                    reassigns[id] = reassign;
                    fields[id] = field;
                }
            });
        }

        /// <summary>
        /// Edits NetCollection's private list and guids lists, which are treated as index-aligned,
        /// so every removal and insertion hits both at the same index.
        /// </summary>
        private void MaskCollection<T>(NetCollection<T> values, Func<T, bool> frozen)
            where T : class, INetObject<INetSerializable>
        {
            if (CollectionStorage<T>.List.GetValue(values) is not List<T> list)
                throw new InvalidOperationException($"Can't access {typeof(T).Name} collection storage.");
            if (CollectionStorage<T>.Guids.GetValue(values) is not List<Guid> guids)
                throw new InvalidOperationException($"Can't access {typeof(T).Name} collection identities.");

            var hidden = new List<(int Index, Guid Guid, T Value)>();
            // Walks backward so RemoveAt does not shift items not yet visited; hidden therefore
            // holds indices in descending order.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (!frozen(list[i]))
                    continue;
                hidden.Add((i, guids[i], list[i]));
                list.RemoveAt(i);
                guids.RemoveAt(i);
            }
            shared.Restore.Add(() =>
            {
                // Items now on frozen tiles were placed during masking; they are cleared through
                // the collection's public RemoveWhere before the originals go back.
                values.RemoveWhere(value => frozen(value));
                // Ascending order restores the original positions. Hiding indices 1 and 3 from
                // five items leaves three; inserting at 1 gives four items, and inserting at 3
                // then gives five, both back in place. Math.Min appends instead when the list has
                // shrunk below a saved index.
                foreach (var (i, guid, value) in hidden.OrderBy(entry => entry.Index))
                {
                    var index = Math.Min(i, list.Count);
                    list.Insert(index, value);
                    guids.Insert(index, guid);
                }
            });
        }

        /// <summary>
        /// Resolved once per item type. A missing field throws during type initialization, which
        /// surfaces as TypeInitializationException on first use.
        /// </summary>
        private static class CollectionStorage<T> where T : class, INetObject<INetSerializable>
        {
            internal static readonly FieldInfo List = typeof(NetCollection<T>).GetField("list", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingFieldException(typeof(NetCollection<T>).FullName, "list");
            internal static readonly FieldInfo Guids = typeof(NetCollection<T>).GetField("guids", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingFieldException(typeof(NetCollection<T>).FullName, "guids");
        }

        /// <summary>
        /// One removed dictionary entry, holding its key, its field and its dictReassigns version:
        /// enough to put both maps back.
        /// </summary>
        private readonly record struct HiddenField<TKey, TField>(TKey Key, TField Field, NetVersion Reassign);

        private static class DictionaryStorage<TKey, TField>
        {
            /// <summary>
            /// Walks from the runtime type up through its base types, because GetField with
            /// NonPublic does not return private fields declared on a base class.
            /// </summary>
            internal static Dictionary<TKey, NetVersion> Reassigns(object values)
            {
                for (var type = values.GetType(); type is not null; type = type.BaseType)
                {
                    if (type.GetField("dictReassigns", BindingFlags.NonPublic | BindingFlags.Instance) is { } field)
                        return field.GetValue(values) as Dictionary<TKey, NetVersion> ?? throw new InvalidOperationException($"Can't access {typeof(TField).Name} dictionary reassignment state.");
                }
                throw new MissingFieldException("NetDictionary", "dictReassigns");
            }

            internal static IList OutgoingChanges(object values)
            {
                for (var type = values.GetType(); type is not null; type = type.BaseType)
                {
                    if (type.GetField("outgoingChanges", BindingFlags.NonPublic | BindingFlags.Instance) is { } field)
                        return field.GetValue(values) as IList ?? throw new InvalidOperationException($"Can't access {typeof(TField).Name} dictionary outgoing changes.");
                }
                throw new MissingFieldException("NetDictionary", "outgoingChanges");
            }

            /// <summary>
            /// Drops change records added after the snapshot whose public Key field holds a key
            /// accepted by temporary. Records in the snapshot, or without a readable Key of type
            /// TKey, are kept. Walks backward so RemoveAt leaves unvisited indices stable.
            /// </summary>
            internal static void RemoveNewOutgoingChanges(object values, object[] existing, Func<TKey, bool> temporary)
            {
                var changes = OutgoingChanges(values);
                var original = new HashSet<object>(existing);
                for (var i = changes.Count - 1; i >= 0; i--)
                {
                    var change = changes[i]!;
                    if (original.Contains(change))
                        continue;
                    if (change.GetType().GetField("Key")?.GetValue(change) is not TKey key)
                        continue;
                    if (temporary(key))
                        changes.RemoveAt(i);
                }
            }
        }

        public void Dispose()
        {
            // The disposed flag stops a second Dispose from removing another scope's lease; only
            // the last lease runs the undo.
            if (disposed || shared is null)
                return;
            disposed = true;
            lock (activeScopes)
            {
                if (--shared.Leases == 0)
                    RestoreAndRelease();
            }
        }

        private void RestoreAndRelease()
        {
            try
            {
                // Undo actions run newest first, reversing their registration order.
                for (var i = shared.Restore.Count - 1; i >= 0; i--)
                    shared.Restore[i]();
            }
            finally
            {
                // Removed even if an undo throws, so a later scope for this farm starts with a
                // fresh SharedScope.
                activeScopes.Remove(farm);
            }
        }

        private sealed class SharedScope
        {
            internal readonly List<Action> Restore = new();
            /// <summary>
            /// Starts at 1 for the scope that created it.
            /// </summary>
            internal int Leases = 1;
        }
    }
}
