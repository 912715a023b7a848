/*
 * Keeps one spray quota per planet, rebuilt from tower stock by Sync and drawn down by Take during
 * factory ticks. Sync picks the first proliferator type with stock, using its Ability as the level
 * and its HpMax as uses per item. It turns uses consumed since the last pass into whole items
 * removed from towers, then sets Remaining to stock times uses per item minus the carried debt.
 * Take and Level fall back to the sole active hub when the planet has none of its own.
 */
namespace GlobalProliferatorSupply
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    public static class PlanetSpray
    {
        internal sealed class Hub
        {
            public int ItemId;
            public int Level;
            public int PerItem;
            /// <summary>
            /// Uses left to hand out; set by Sync and decremented by TakeQuota.
            /// </summary>
            public int Remaining;
            /// <summary>
            /// Uses taken since the last Sync, which swaps it back to zero.
            /// </summary>
            public int Consumed;
            /// <summary>
            /// Consumed uses not yet adding up to a whole item; after each Sync pass it is below
            /// PerItem.
            /// </summary>
            public int Debt;
        }

        private static readonly ConcurrentDictionary<int, Hub> hubs
            = new ConcurrentDictionary<int, Hub>();

        private static bool reported;

        /// <summary>
        /// Returns the planet's own hub if it is active, otherwise the only active hub across all
        /// planets, otherwise null. Example: hubs on planets 1 (level 0) and 2 (level 4), asked for
        /// planet 3, give hub 2; a second active hub would give null.
        /// </summary>
        internal static Hub ResolveHub(int planetId)
        {
            Hub h;
            if (planetId >= 0 && hubs.TryGetValue(planetId, out h) && h.Level > 0)
                return h;

            Hub only = null;
            int n = 0;
            foreach (var kv in hubs)
            {
                if (kv.Value == null || kv.Value.Level <= 0) continue;
                only = kv.Value;
                n++;
            }
            return n == 1 ? only : null;
        }

        internal static int Level(int planetId)
        {
            Hub h = ResolveHub(planetId);
            return h == null ? 0 : h.Level;
        }

        internal static int Take(int planetId, int n)
        {
            Hub h = ResolveHub(planetId);
            if (h == null || n <= 0) return 0;
            return TakeQuota(h, n);
        }

        /// <summary>
        /// Uses the same active test as the fallback in ResolveHub.
        /// </summary>
        internal static int ActiveHubCount
        {
            get
            {
                int n = 0;
                foreach (var kv in hubs)
                    if (kv.Value != null && kv.Value.Level > 0) n++;
                return n;
            }
        }

        /// <summary>
        /// Claims uses one at a time; a decrement that drops Remaining below zero is undone and
        /// ends the loop. Example: Remaining=2, n=5 gives got=2 and Remaining=0.
        /// </summary>
        private static int TakeQuota(Hub h, int n)
        {
            int got = 0;
            while (got < n)
            {
                if (Interlocked.Decrement(ref h.Remaining) < 0)
                {
                    Interlocked.Increment(ref h.Remaining);
                    break;
                }
                got++;
            }
            if (got > 0) Interlocked.Add(ref h.Consumed, got);
            return got;
        }

        internal static void Sync(PlanetFactory factory, List<StationComponent> towers)
        {
            if (factory == null) return;
            // The hub is created on a planet's first pass and reused afterwards.
            Hub h = hubs.GetOrAdd(factory.planetId, _ => new Hub());

            int itemId = 0;
            if (towers != null)
            {
                for (int t = 0; t < towers.Count; t++)
                {
                    var store = towers[t].storage;
                    if (store == null) continue;
                    for (int s = 0; s < store.Length; s++)
                    {
                        int id = store[s].itemId;
                        if (id != PluginConstants.PROLIF_MK1 && id != PluginConstants.PROLIF_MK2 && id != PluginConstants.PROLIF_MK3)
                            continue;
                        if (store[s].count <= 0) continue;
                        // The first type found with a positive count wins this pass; other types
                        // in later slots are ignored.
                        if (itemId == 0) itemId = id;
                    }
                }
            }

            int lvl = 0, per = 0;
            if (itemId != 0)
            {
                var p = LDB.items.Select(itemId);
                if (p != null)
                {
                    lvl = p.Ability;
                    per = p.HpMax;
                }
            }

            // No stock, or a proto with no level or uses, switches the hub off until a later pass
            // finds stock.
            if (lvl <= 0 || per <= 0)
            {
                h.Level = 0;
                h.Remaining = 0;
                h.ItemId = 0;
                return;
            }

            // Exchange reads and clears in one step, so uses taken after this read count toward
            // the next pass.
            int consumed = Interlocked.Exchange(ref h.Consumed, 0);
            // Switching item type drops leftover partial uses and the uses taken since the last
            // pass, because they were drawn from the old type's stock.
            if (h.ItemId != itemId)
            {
                h.ItemId = itemId;
                h.Debt = 0;
                consumed = 0;
            }
            h.Debt += consumed;
            // Whole items used are removed and the remainder is carried over, e.g. per=60 and
            // debt=130 gives deduct=2 and debt=10.
            int deduct = h.Debt / per;
            h.Debt -= deduct * per;

            if (deduct > 0 && towers != null)
                DeductItems(towers, itemId, deduct);

            int stock = 0;
            if (towers != null)
            {
                for (int t = 0; t < towers.Count; t++)
                {
                    var store = towers[t].storage;
                    if (store == null) continue;
                    for (int s = 0; s < store.Length; s++)
                        if (store[s].itemId == itemId && store[s].count > 0)
                            stock += store[s].count;
                }
            }
            h.Level = lvl;
            h.PerItem = per;
            // Example: stock=5, per=60, debt=10 gives 290 uses.
            int rem = stock * per - h.Debt;
            if (rem < 0) rem = 0;
            Interlocked.Exchange(ref h.Remaining, rem);

            // Only the first planet to be enabled is logged.
            if (!reported)
            {
                reported = true;
                GPSPlugin.Log.LogInfo("[GPS] 全星球增殖已启用：planet=" + factory.planetId
                    + " 增产剂=" + itemId + " 等级=" + lvl + " 每份可喷=" + per
                    + " 库存=" + stock + " 可用次数=" + rem);
            }
        }

        /// <summary>
        /// Removes items tower by tower, slot by slot, in list order until the count is met; any
        /// amount beyond the stock is not removed.
        /// </summary>
        private static void DeductItems(List<StationComponent> towers, int itemId, int items)
        {
            for (int t = 0; t < towers.Count && items > 0; t++)
            {
                var store = towers[t].storage;
                if (store == null) continue;
                for (int s = 0; s < store.Length && items > 0; s++)
                {
                    if (store[s].itemId != itemId || store[s].count <= 0) continue;
                    int take = System.Math.Min(items, store[s].count);
                    store[s].count -= take;
                    items -= take;
                }
            }
        }
    }
}
