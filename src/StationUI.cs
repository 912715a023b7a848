/*
 * Tracks the open station window and whether its station is one of this plugin's towers, so
 * RestrictPicker can tell when item choice should be limited. OnOpen and OnRefresh record the
 * window and station, and Clear forgets both. GetStation reads the window's private station id by
 * reflection and maps it into the transport's pool. SupplyManager also calls IsOurTower to find
 * the towers that feed PlanetSpray.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace GlobalProliferatorSupply
{
    internal static class StationUI
    {
        static UIStationWindow current;
        static StationComponent currentStation;

        /// <summary>
        /// Returns null for a missing field, an id out of the pool's range, a stale slot whose id
        /// differs, or any exception.
        /// </summary>
        internal static StationComponent GetStation(UIStationWindow win)
        {
            if (win == null) return null;
            try
            {
                FieldInfo f = FieldLookup.Field(typeof(UIStationWindow), "_stationId");
                if (f == null) return null;
                int sid = Convert.ToInt32(f.GetValue(win));
                if (sid <= 0 || win.transport == null || win.transport.stationPool == null)
                    return null;
                if (sid >= win.transport.stationPool.Length) return null;
                StationComponent sc = win.transport.stationPool[sid];
                if (sc == null || sc.id != sid) return null;
                return sc;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static bool IsOurTower(int entityId)
        {
            return IsOurTower(GameMain.localPlanet != null
                ? GameMain.localPlanet.factory : null, entityId);
        }

        internal static bool IsOurTower(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null) return false;
            if (entityId <= 0 || entityId >= f.entityPool.Length) return false;
            var e = f.entityPool[entityId];
            // A tower matches by its proto id or, when Registry holds a positive model id, by its
            // model index.
            return e.protoId == PluginConstants.ITEM_ID ||
                   (Registry.ModelId > 0 && e.modelIndex == Registry.ModelId);
        }

        /// <summary>
        /// False when no window is recorded or the window is inactive in the hierarchy.
        /// </summary>
        internal static bool RestrictPicker
        {
            get
            {
                if (current == null || currentStation == null) return false;
                if (!current.gameObject.activeInHierarchy) return false;
                return IsOurTower(currentStation.entityId);
            }
        }

        internal static void Clear()
        {
            current = null;
            currentStation = null;
        }

        internal static void OnOpen(UIStationWindow win)
        {
            current = win;
            currentStation = GetStation(win);
        }

        internal static void OnRefresh(UIStationWindow win, StationComponent sc)
        {
            current = win;
            currentStation = sc;
        }
    }
}
