using System.Collections.Generic;
using System.Linq;

namespace MeldeDor.Server
{
    /// Deterministic streaming-cap selection. Candidates are ordered by distance, then id.
    /// [1] Currently streamed candidates are kept if they rank within the cap or lie within
    /// 10% beyond the cap-th distance. [2] The rest of the set is filled up by distance.
    /// Ties are broken by id, so the same input always gives the same set.
    public static class StreamSelection
    {
        public const int MaxStreamedPlayers = 128;
        public const float LeaveFactor = 1.1f;

        public static HashSet<uint> Select(
            IReadOnlySet<uint> current, IReadOnlyList<(uint id, float dist)> candidates, int cap = MaxStreamedPlayers)
        {
            if (candidates.Count <= cap)
                return candidates.Select(c => c.id).ToHashSet(); // also: the empty world is empty, no set churn

            var sorted = candidates.OrderBy(c => c.dist).ThenBy(c => c.id).ToList();
            float farEnough = sorted[cap - 1].dist * LeaveFactor;

            // Keep current ones: scan the whole list, not just the cap window
            var kept = new List<uint>(cap);
            for (int i = 0; i < sorted.Count && kept.Count < cap; i++)
            {
                var (id, dist) = sorted[i];
                if (!current.Contains(id)) continue;
                // Inside the cap it is kept anyway. Beyond it, a current one is kept only
                // within 10% of the boundary distance.
                if (i < cap || dist <= farEnough) kept.Add(id);
            }
            var selected = kept.ToHashSet();

            // Everyone else is topped up purely by distance until the cap is reached.
            for (int i = 0; i < sorted.Count && selected.Count < cap; i++)
                selected.Add(sorted[i].id);
            return selected;
        }
    }
}
