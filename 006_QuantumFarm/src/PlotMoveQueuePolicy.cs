/*
 * Stores and replays a queue of plot moves, each naming a player and the plot that player should
 * end in. Serialize writes a header and one id|target line per request. TryParse reads that form,
 * or a single four-field legacy record, back into requests. TryProject replays the requests over a
 * player-to-plot map, swapping each mover with whoever holds the target. It returns both the
 * per-step moves and the final owners, reporting failure through a bool and an error message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuantumFarm;

/// <summary>One original-player request whose current slot is resolved at application time.</summary>
internal readonly record struct PlotMoveRequest(long PlayerId, int TargetPlot);

/// <summary>A simultaneous projected movement for one player and displacement of the player already in the target slot.</summary>
internal readonly record struct ProjectedPlotMove(
    long PlayerId,
    int SourcePlot,
    int TargetPlot,
    long? TargetPlayerId);

/// <summary>Validates authoritative queues without mixing them with the short-lived visitor-return request.</summary>
internal static class PlotMoveQueuePolicy
{
    /// <summary>
    /// Applies only to the headed form: more than 64 lines after the header are rejected before any
    /// line is parsed.
    /// </summary>
    internal const int MaximumMoves = 64;
    private const string Header = "v2";

    /// <summary>
    /// Invariant culture keeps the numbers free of culture-specific formatting so TryParse reads
    /// them back; requests (7, 3) and (9, 2) become the lines v2, 7|3, 9|2.
    /// </summary>
    internal static string Serialize(IEnumerable<PlotMoveRequest> requests) => string.Join(
        '\n',
        new[] { Header }.Concat(requests.Select(
            request => request.PlayerId.ToString(CultureInfo.InvariantCulture) + "|" +
                request.TargetPlot.ToString(CultureInfo.InvariantCulture))));

    internal static bool TryParse(
        string? raw,
        int plotCount,
        out List<PlotMoveRequest> requests,
        out string? error)
    {
        requests = [];
        error = null;
        // Null, empty or whitespace input yields an empty queue and success.
        if (string.IsNullOrWhiteSpace(raw))
            return true;
        // Carriage returns are removed so CRLF text parses the same way in both the headed and the
        // legacy form.
        var normalized = raw.Replace("\r", "", StringComparison.Ordinal);
        var lines = normalized.Split(
            '\n',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Only a first line exactly equal to the header selects the headed form; anything else is
        // tried as a legacy record.
        if (lines.Length > 0 && lines[0].Equals(Header, StringComparison.Ordinal))
        {
            if (lines.Length - 1 > MaximumMoves)
            {
                error = $"the queue exceeds its {MaximumMoves}-move safety limit";
                return false;
            }
            foreach (var line in lines.Skip(1))
            {
                var fields = line.Split('|');
                // One bad line fails the whole queue, whether it has the wrong field count, player
                // id 0, or a target outside 2 to plotCount.
                if (fields.Length != 2 ||
                    !long.TryParse(
                        fields[0],
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var playerId) ||
                    !int.TryParse(
                        fields[1],
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var target) ||
                    playerId == 0 ||
                    target < PlotMovePolicy.FirstMovablePlot ||
                    target > plotCount)
                {
                    error = "the saved queue is malformed";
                    return false;
                }
                requests.Add(new PlotMoveRequest(playerId, target));
            }
            return true;
        }

        // The whole normalized text is split rather than each line, and only the player and target
        // are kept. The source is merely checked with IsValidMove, and the fourth field is
        // ignored.
        var legacy = normalized.Split('|');
        if (legacy.Length == 4 &&
            long.TryParse(
                legacy[0],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var legacyPlayerId) &&
            int.TryParse(
                legacy[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var source) &&
            int.TryParse(
                legacy[2],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var legacyTarget) &&
            legacyPlayerId != 0 &&
            PlotMovePolicy.IsValidMove(source, legacyTarget, plotCount))
        {
            requests.Add(new PlotMoveRequest(legacyPlayerId, legacyTarget));
            return true;
        }
        error = "the saved queue is malformed";
        return false;
    }

    /// <summary>Simulates the accepted sequence and displaces any occupant of the requested plot to that origin.</summary>
    internal static bool TryProject(
        IReadOnlyDictionary<long, int> initialAssignments,
        IEnumerable<PlotMoveRequest> requests,
        int plotCount,
        out List<ProjectedPlotMove> projected,
        out Dictionary<long, int> finalAssignments,
        out string? error)
    {
        projected = [];
        // Projection works on a copy, so the caller's map is left unchanged even when a later
        // request fails.
        finalAssignments = new Dictionary<long, int>(initialAssignments);
        error = null;
        // A shared source would make the later move decide which player wins, so validate the whole input.
        if (finalAssignments
            .GroupBy(pair => pair.Value)
            .Any(group => group.Count() > 1))
        {
            error = "multiple saved players currently claim the same Main Farm plot";
            return false;
        }
        foreach (var request in requests)
        {
            if (!finalAssignments.TryGetValue(request.PlayerId, out var source))
            {
                error = $"saved player {request.PlayerId} is no longer available";
                return false;
            }
            // Equal source and target is reported as already being in place; every other failure
            // here is reported as the fixed first plot.
            if (!PlotMovePolicy.IsValidMove(source, request.TargetPlot, plotCount))
            {
                error = source == request.TargetPlot
                    ? $"saved player {request.PlayerId} is already projected into plot {request.TargetPlot}"
                    : $"plot {PlotMovePolicy.FirstMovablePlot - 1} is fixed to the host farmhouse";
                return false;
            }
            // There is at most one holder, because the duplicate check above and the pairwise
            // swaps below keep each plot to a single player; null means the target is empty.
            var targetPlayerId = finalAssignments
                .Where(pair => pair.Value == request.TargetPlot)
                .Select(pair => (long?)pair.Key)
                .SingleOrDefault();
            projected.Add(new ProjectedPlotMove(
                request.PlayerId,
                source,
                request.TargetPlot,
                targetPlayerId));
            // With A in 2 and B in 3, the request A to 3 records (A, 2, 3, B) and leaves A in 3
            // and B in 2; later requests see these updated plots.
            finalAssignments[request.PlayerId] = request.TargetPlot;
            if (targetPlayerId.HasValue)
                finalAssignments[targetPlayerId.Value] = source;
        }
        return true;
    }
}
