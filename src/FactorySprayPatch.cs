/*
 * Grants proliferator points to the raw-material slots of assemblers and labs after each factory
 * tick, drawing on the planet's shared spray quota. A Harmony postfix on two FactorySystem tick
 * methods passes each factory to BuildingSpray.Tick. Tick reads the level from PlanetSpray and
 * walks the live assembler and lab pools. For each slot short of points, TopUp calls
 * PlanetSpray.Take and credits what it gets.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace GlobalProliferatorSupply
{
    [HarmonyPatch]
    public static class FactorySprayPatch
    {
        /// <summary>
        /// Harmony patches every method yielded here, so the postfix runs after both the normal
        /// tick and the lab research-mode tick.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FactorySystem), "GameTick");
            yield return AccessTools.Method(typeof(FactorySystem), "GameTickLabResearchMode");
        }

        [HarmonyPostfix]
        static void Postfix(FactorySystem __instance)
        {
            BuildingSpray.Tick(__instance);
        }
    }

    internal static class BuildingSpray
    {
        /// <summary>
        /// Running total of uses granted across all factories, updated with Interlocked and not
        /// reset here.
        /// </summary>
        internal static int SprayCount;
        /// <summary>
        /// Counts slots found short of points that reached the deficit calculation.
        /// </summary>
        internal static int ScanCount;
        /// <summary>
        /// Limits the success log to the first use granted.
        /// </summary>
        private static bool logged;

        internal static void Tick(FactorySystem fs)
        {
            if (fs == null) return;
            var factory = fs.factory;
            if (factory == null) return;

            int planetId = factory.planetId;
            // Level is zero when no hub resolves for this planet, and then nothing is touched.
            int lvl = PlanetSpray.Level(planetId);
            if (lvl <= 0) return;

            var asm = fs.assemblerPool;
            if (asm != null)
            {
                // Slots run from 1 up to the cursor, clamped to the array length; a slot whose id
                // differs from its index is empty and is skipped.
                int n = fs.assemblerCursor;
                if (n > asm.Length) n = asm.Length;
                for (int i = 1; i < n; i++)
                {
                    var c = asm[i];
                    if (c.id != i) continue;
                    // TopUp edits the served arrays in place, so nothing needs writing back into
                    // c.
                    TopUp(planetId, c.served, c.incServed, lvl);
                }
            }

            var lab = fs.labPool;
            if (lab != null)
            {
                int n = fs.labCursor;
                if (n > lab.Length) n = lab.Length;
                for (int i = 1; i < n; i++)
                {
                    var c = lab[i];
                    if (c.id != i) continue;
                    TopUp(planetId, c.served, c.incServed, lvl);
                }
            }
        }

        /// <summary>
        /// The target for a slot is served count times level, and whole uses are taken to approach
        /// it. Example: s=10, lvl=4, incServed=25 gives q=40, inc=15/4=3, and incServed becomes 37;
        /// a shortfall smaller than one use is left alone.
        /// </summary>
        private static void TopUp(int planetId, int[] served, int[] incServed, int lvl)
        {
            if (served == null || incServed == null) return;
            int n = served.Length < incServed.Length ? served.Length : incServed.Length;
            for (int k = 0; k < n; k++)
            {
                int s = served[k];
                if (s <= 0) continue;
                int q = s * lvl;
                if (incServed[k] >= q) continue;
                Interlocked.Increment(ref ScanCount);

                int inc = (q - incServed[k]) / lvl;
                if (inc <= 0) continue;

                int got = PlanetSpray.Take(planetId, inc);
                // An empty quota ends this building's scan; got may also be less than inc when the
                // quota runs short.
                if (got <= 0) return;
                incServed[k] += got * lvl;
                Interlocked.Add(ref SprayCount, got);

                if (!logged)
                {
                    logged = true;
                    GPSPlugin.Log.LogInfo("[GPS] 建筑喷涂生效：planet=" + planetId
                        + " 原料槽=" + k + " 数量=" + s + " 本次=" + got);
                }
            }
        }
    }
}
