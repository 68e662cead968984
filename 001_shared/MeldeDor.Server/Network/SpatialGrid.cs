/*
 * Sorts players, vehicles, objects and peds into square X/Z cells, so proximity lookups only touch
 * the 5×5 block around a position. Each entity type keeps two maps: one from cell to a set of ids,
 * used by queries, and one from id to cell, so an update can leave the old cell without scanning.
 * The update methods move an id only when its cell changes and drop sets that become empty.
 * Queries copy ids into a new list while holding the same lock. The static streaming range is
 * capped at the radius the scan covers, and IsInStreamingRange uses it to test true horizontal
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace MeldeDor.Server.Network
{
    /// <summary>
    /// Spatial hash grid for efficient proximity queries. World X and Z are mapped onto an
    /// unbounded grid of <see cref="CELLSIZE"/>-metre cells, keyed by integer cell coordinates
    /// instead of world space, so memory is O(actual entities) rather than O(World × World).
    ///
    /// Queries scan the block of cells within <see cref="NEIGHBORRANGE"/> of an entity's cell
    /// (5×5 cells), which covers a radius of at least <c>2×<see cref="CELLSIZE"/> = 300</c> metres.
    /// </summary>
    public class SpatialGrid
    {
        public const float CELLSIZE = 150f;       // Cell size (metres)
        /// <summary>
        /// A value of 2 means offsets -2..2 on each axis, so each query reads up to 25 cells.
        /// </summary>
        public const int NEIGHBORRANGE = 2;       // Neighbor cells to check
        public const float DEFAULTSTREAMINGRANGE = 200f;   // default streaming range (metres)
        /// <summary>
        /// The 5×5 scan reaches NEIGHBORRANGE × CELLSIZE = 300 metres, which equals this cap. If
        /// either constant were smaller, entities near the edge of a maximal streaming range would
        /// be left out of the candidate lists.
        /// </summary>
        public const float MAXSTREAMINGRANGE = 300f;

        /// The current streaming radius, clamped by <see cref="ClampStreamingRange"/>.
        public static float StreamingRange { get; private set; } = DEFAULTSTREAMINGRANGE;
        /// <summary>
        /// Non-finite input (NaN or infinity) falls back to the 200 m default instead of being
        /// clamped. Finite values land in 1..300, e.g. 0 gives 1, 500 gives 300 and 250 stays 250.
        /// </summary>
        public static float ClampStreamingRange(float meters) =>
            float.IsFinite(meters) ? Math.Clamp(meters, 1f, MAXSTREAMINGRANGE) : DEFAULTSTREAMINGRANGE;
        /// <summary>
        /// The value is static, so every SpatialGrid instance and every IsInStreamingRange call
        /// share it. The method returns the clamped value actually stored, e.g. 1000 returns 300.
        /// </summary>
        public static float ConfigureStreamingRange(float meters)
        {
            StreamingRange = ClampStreamingRange(meters);
            return StreamingRange;
        }

        // Cell key (int pair) => entity ids in that cell. Each entity type has its own grid,
        // since ids of different types may share the same number.
        private readonly Dictionary<(int, int), HashSet<uint>> playerCells = new();
        private readonly Dictionary<(int, int), HashSet<uint>> vehicleCells = new();
        private readonly Dictionary<(int, int), HashSet<uint>> objectCells = new();
        private readonly Dictionary<(int, int), HashSet<uint>> pedCells = new();
        /// <summary>
        /// Reverse index from each tracked id to the one cell whose set holds it. The update and
        /// remove methods keep both maps in step, so an id sits in at most one cell set per type.
        /// </summary>
        private readonly Dictionary<uint, (int x, int z)> playerPositions = new();
        private readonly Dictionary<uint, (int x, int z)> vehiclePositions = new();
        private readonly Dictionary<uint, (int x, int z)> objectPositions = new();
        private readonly Dictionary<uint, (int x, int z)> pedPositions = new();

        // Guards all grid state; callers may come from several threads.
        private readonly object @lock = new object();

        /// World position to grid cell.
        public static (int x, int z) WorldToCell(Vector3 position)
        {
            // Floor, not a plain cast, so negative values round down: X = -10 gives -0.067, which
            // is cell -1, while X = 10 is cell 0. Truncation would put both in cell 0 and make
            // that cell 300 m wide. X = 150 is the start of cell 1.
            int cellX = (int)Math.Floor(position.X / CELLSIZE);
            int cellZ = (int)Math.Floor(position.Z / CELLSIZE);
            return (cellX, cellZ);
        }

        /// Moves a player only when its cell bin changes.
        public bool UpdatePlayerPosition(uint playerId, Vector3 position)
        {
            var newCell = WorldToCell(position);
            lock (@lock)
            {
                // An id seen for the first time skips the removal step and goes straight to
                // insertion, so the method returns true for a new player as well as for one that
                // crossed a cell boundary.
                if (playerPositions.TryGetValue(playerId, out var oldCell))
                {
                    // Same cell means nothing to move, and false tells the caller the player's bin
                    // did not change.
                    if (oldCell == newCell) return false;
                    if (playerCells.TryGetValue(oldCell, out var oldCellPlayers))
                    {
                        oldCellPlayers.Remove(playerId);
                        // Removing emptied sets keeps the dictionary sized by occupied cells, not
                        // by every cell ever visited.
                        if (oldCellPlayers.Count == 0) playerCells.Remove(oldCell);
                    }
                }
                if (!playerCells.TryGetValue(newCell, out var cell))
                {
                    cell = new HashSet<uint>();
                    playerCells[newCell] = cell;
                }
                cell.Add(playerId);
                playerPositions[playerId] = newCell;
                return true;
            }
        }

        /// Removes a player from grid
        public void RemovePlayer(uint playerId)
        {
            lock (@lock)
            {
                // Unknown ids are ignored, so calling this twice for the same player does nothing
                // the second time.
                if (playerPositions.TryGetValue(playerId, out var cell))
                {
                    if (playerCells.TryGetValue(cell, out var cellPlayers))
                    {
                        cellPlayers.Remove(playerId);
                        if (cellPlayers.Count == 0) playerCells.Remove(cell);
                    }
                    playerPositions.Remove(playerId);
                }
            }
        }

        /// Vehicle grid cell
        public void UpdateVehiclePosition(uint vehicleId, Vector3 position)
        {
            // Same steps as UpdatePlayerPosition, applied to the vehicle maps, but nothing is
            // returned to report a cell change.
            var newCell = WorldToCell(position);
            lock (@lock)
            {
                if (vehiclePositions.TryGetValue(vehicleId, out var oldCell))
                {
                    if (oldCell == newCell) return;
                    if (vehicleCells.TryGetValue(oldCell, out var oldVehicles))
                    {
                        oldVehicles.Remove(vehicleId);
                        if (oldVehicles.Count == 0) vehicleCells.Remove(oldCell);
                    }
                }
                if (!vehicleCells.TryGetValue(newCell, out var cell))
                {
                    cell = new HashSet<uint>();
                    vehicleCells[newCell] = cell;
                }
                cell.Add(vehicleId);
                vehiclePositions[vehicleId] = newCell;
            }
        }

        /// <summary>
        /// Mirrors RemovePlayer on the vehicle maps; an unknown id is a no-op.
        /// </summary>
        public void RemoveVehicle(uint vehicleId)
        {
            lock (@lock)
            {
                if (vehiclePositions.TryGetValue(vehicleId, out var cell))
                {
                    if (vehicleCells.TryGetValue(cell, out var cellVehicles))
                    {
                        cellVehicles.Remove(vehicleId);
                        if (cellVehicles.Count == 0) vehicleCells.Remove(cell);
                    }
                    vehiclePositions.Remove(vehicleId);
                }
            }
        }

        /// <summary>
        /// Same steps as the vehicle update, applied to the object maps.
        /// </summary>
        public void UpdateObjectPosition(uint objectId, Vector3 position)
        {
            var newCell = WorldToCell(position);
            lock (@lock)
            {
                if (objectPositions.TryGetValue(objectId, out var oldCell))
                {
                    if (oldCell == newCell) return;
                    if (objectCells.TryGetValue(oldCell, out var oldObjects))
                    {
                        oldObjects.Remove(objectId);
                        if (oldObjects.Count == 0) objectCells.Remove(oldCell);
                    }
                }
                if (!objectCells.TryGetValue(newCell, out var cell))
                {
                    cell = new HashSet<uint>();
                    objectCells[newCell] = cell;
                }
                cell.Add(objectId);
                objectPositions[objectId] = newCell;
            }
        }

        public void RemoveObject(uint objectId)
        {
            lock (@lock)
            {
                if (objectPositions.TryGetValue(objectId, out var cell))
                {
                    if (objectCells.TryGetValue(cell, out var cellObjects))
                    {
                        cellObjects.Remove(objectId);
                        if (cellObjects.Count == 0) objectCells.Remove(cell);
                    }
                    objectPositions.Remove(objectId);
                }
            }
        }

        /// <summary>
        /// Same steps as the vehicle update, applied to the ped maps.
        /// </summary>
        public void UpdatePedPosition(uint pedId, Vector3 position)
        {
            var newCell = WorldToCell(position);
            lock (@lock)
            {
                if (pedPositions.TryGetValue(pedId, out var oldCell))
                {
                    if (oldCell == newCell) return;
                    if (pedCells.TryGetValue(oldCell, out var oldPeds))
                    {
                        oldPeds.Remove(pedId);
                        if (oldPeds.Count == 0) pedCells.Remove(oldCell);
                    }
                }
                if (!pedCells.TryGetValue(newCell, out var cell))
                {
                    cell = new HashSet<uint>();
                    pedCells[newCell] = cell;
                }
                cell.Add(pedId);
                pedPositions[pedId] = newCell;
            }
        }

        public void RemovePed(uint pedId)
        {
            lock (@lock)
            {
                if (pedPositions.TryGetValue(pedId, out var cell))
                {
                    if (pedCells.TryGetValue(cell, out var cellPeds))
                    {
                        cellPeds.Remove(pedId);
                        if (cellPeds.Count == 0) pedCells.Remove(cell);
                    }
                    pedPositions.Remove(pedId);
                }
            }
        }

        // ---- Queries ------------------------------------------------------

        /// Adds the ids of all cells within NEIGHBORRANGE of the position's cell.
        private void CollectCells(Vector3 position, Dictionary<(int, int), HashSet<uint>> map, List<uint> result)
        {
            // The caller must already hold @lock; each public query takes it before calling this.
            // Example: a position at X = -10, Z = 400 has centre cell (-1, 2), so cells -3..1 by
            // 0..4 are scanned.
            var center = WorldToCell(position);
            for (int dx = -NEIGHBORRANGE; dx <= NEIGHBORRANGE; dx++)
                for (int dz = -NEIGHBORRANGE; dz <= NEIGHBORRANGE; dz++)
                {
                    var cell = (center.x + dx, center.z + dz);
                    // Cells with no entry are skipped. Sets are only created when an id is added
                    // and are removed once empty, so any entry found holds at least one id.
                    if (map.TryGetValue(cell, out var ids))
                        foreach (var id in ids) result.Add(id);
                }
        }

        /// Players in the neighbouring cells, without the excluded id; a fresh list.
        public List<uint> GetNearbyPlayers(Vector3 position, uint excludePlayerId = 0)
        {
            var result = new List<uint>();
            lock (@lock) CollectCells(position, playerCells, result);
            // List.Remove drops only the first match. That is enough because each id lives in
            // exactly one cell. With the default argument, id 0 is left out of the result. This
            // runs outside the lock because the list is local.
            result.Remove(excludePlayerId);
            return result;
        }

        public List<uint> GetNearbyVehicles(Vector3 position)
        {
            var result = new List<uint>();
            lock (@lock) CollectCells(position, vehicleCells, result);
            return result;
        }

        public List<uint> GetNearbyObjects(Vector3 position)
        {
            var result = new List<uint>();
            lock (@lock) CollectCells(position, objectCells, result);
            return result;
        }

        public List<uint> GetNearbyPeds(Vector3 position)
        {
            var result = new List<uint>();
            lock (@lock) CollectCells(position, pedCells, result);
            return result;
        }

        /// <summary>
        /// Forwards with the default exclude id, so it returns the same unfiltered 5×5 candidates,
        /// not ids checked against StreamingRange.
        /// </summary>
        public List<uint> GetPlayersInRange(Vector3 position) => GetNearbyPlayers(position);

        /// Horizontal (X/Z) distance check against the current streaming range.
        public static bool IsInStreamingRange(Vector3 pos1, Vector3 pos2)
        {
            // Only X and Z count, so a height difference never takes an entity out of range.
            // Comparing squared values avoids a square root: dx = 120 and dz = 160 give 40000,
            // which equals 200², so the pair is in range at the default.
            float dx = pos1.X - pos2.X;
            float dz = pos1.Z - pos2.Z;
            return dx * dx + dz * dz <= StreamingRange * StreamingRange;
        }

        /// Returns null if the player is unknown (disconnected).
        public (int x, int z)? GetPlayerCell(uint playerId)
        {
            // Returns grid cell coordinates, not a world position.
            lock (@lock) return playerPositions.TryGetValue(playerId, out var cell) ? cell : null;
        }

        /// <summary>
        /// Unlike IsInStreamingRange, this includes Y. For example, (0,0,0) to (0,10,0) gives 100
        /// here, even though the two points are horizontally 0 apart.
        /// </summary>
        public static float DistanceSquared(Vector3 pos1, Vector3 pos2)
        {
            float dx = pos1.X - pos2.X;
            float dy = pos1.Y - pos2.Y;
            float dz = pos1.Z - pos2.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// All counts read under one lock, so they form one consistent snapshot.
        public (int playerCells, int vehicleCells, int playerPositions, int vehiclePositions) GetStats()
        {
            // The object and ped maps are not part of these counts.
            lock (@lock)
                return (playerCells.Count, vehicleCells.Count, playerPositions.Count, vehiclePositions.Count);
        }
    }
}
