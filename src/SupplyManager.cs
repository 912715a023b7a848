/*
 * Walks every factory, gathers its stations that are plugin towers holding proliferator stock, and
 * passes the list to PlanetSpray.Sync, which rebuilds that planet's quota. A planet without such a
 * tower passes null, which switches its hub off.
 */
namespace GlobalProliferatorSupply
{
    using System.Collections.Generic;

    public static class SupplyManager
    {
        public static void Tick()
        {
            GameData gd = GameMain.data;
            if (gd == null || gd.factories == null) return;
            int max = gd.factoryCount;
            // A non-positive factoryCount, or one beyond the array, falls back to the array
            // length.
            if (max <= 0 || max > gd.factories.Length) max = gd.factories.Length;
            for (int i = 0; i < max; i++)
            {
                PlanetFactory pf = gd.factories[i];
                if (pf == null || pf.transport == null) continue;
                List<StationComponent> towers = null;
                StationComponent[] pool = pf.transport.stationPool;
                if (pool != null)
                    for (int k = 1; k < pool.Length; k++)
                    {
                        StationComponent sc = pool[k];
                        // Pool slot 0 is skipped, as is any slot whose id differs from its index.
                        if (sc == null || sc.id != k || sc.storage == null) continue;
                        if (!StationUI.IsOurTower(pf, sc.entityId)) continue;
                        // Towers with no proliferator stock are left out, so Sync sees only towers
                        // that can supply.
                        if (!HasProliferatorStock(sc)) continue;
                        if (towers == null) towers = new List<StationComponent>();
                        towers.Add(sc);
                    }
                PlanetSpray.Sync(pf, towers);
            }
        }

        private static bool HasProliferatorStock(StationComponent sc)
        {
            StationStore[] store = sc.storage;
            if (store == null) return false;
            for (int i = 0; i < store.Length; i++)
            {
                int id = store[i].itemId;
                if (id != PluginConstants.PROLIF_MK1 && id != PluginConstants.PROLIF_MK2 && id != PluginConstants.PROLIF_MK3)
                    continue;
                if (store[i].count > 0) return true;
            }
            return false;
        }
    }
}
