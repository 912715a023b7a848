/*
 * Drives the proliferator supply through Planet fixtures and Host.Pass. Checks how tower stock
 * boosts assemblers and labs, which towers count as hubs, how PlanetSpray resolves and charges
 * hubs, and the periodic log line. PlanetSpray is static and shared across the collection, so each
 * test resyncs before reading Remaining, Level or Take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GlobalProliferatorSupply.Tests
{
    [Collection("Host")]
    public class SupplyTests
    {
        private readonly Host host;
        public SupplyTests(Host host) { this.host = host; }

        /// <summary>
        /// Uses left on the hub that ResolveHub picks for the planet, or 0 when there is none.
        /// </summary>
        private static int Remaining(int planetId) => PlanetSpray.ResolveHub(planetId)?.Remaining ?? 0;

        [Fact]
        public void TowerStockBoostsAssemblersAndLabsUntilItIsSpent()
        {
            var p = new Planet(101, (9600, 1143, 3));
            var asm = p.Assemblers.assemblerPool[1];
            var lab = p.Labs.labPool[1];
            host.Pass();
            p.Assemblers.GameTick(0);
            p.Labs.GameTickLabResearchMode(0);
            Assert.Equal(new[] { 40, 20 }, asm.incServed);
            Assert.Equal(new[] { 40, 20 }, lab.incServed);

            // 30 uses drawn: no whole item yet, the debt is carried.
            host.Pass();
            Assert.Equal(3, p.Store(1).count);
            // 3 items at 60 uses each make 180, and 30 taken leave 150.
            Assert.Equal(3 * 60 - 30, Remaining(101));

            // 130 more: 160 in all, two whole items leave the tower and 40 are carried.
            asm.served[0] = 100; asm.served[1] = 30; asm.incServed[0] = 0; asm.incServed[1] = 0;
            p.Assemblers.GameTick(0);
            // Each slot gains four times its served count: 100 gives 400 and 30 gives 120.
            Assert.Equal(new[] { 400, 120 }, asm.incServed);
            host.Pass();
            Assert.Equal(1, p.Store(1).count);
            // The remaining item holds 60 uses, less the 40 carried.
            Assert.Equal(60 - 40, Remaining(101));

            // The last 20 uses spend the stock; then the boost stops.
            asm.incServed[0] = 0; asm.incServed[1] = 0;
            p.Assemblers.GameTick(0);
            // Only 20 uses were left; at four each they all go to slot 0, so slot 1 gets nothing.
            Assert.Equal(new[] { 80, 0 }, asm.incServed);
            host.Pass();
            Assert.Equal(0, p.Store(1).count);
            host.Pass();
            // The pass after the store empties leaves no active hub, so this tick adds nothing.
            p.Assemblers.GameTick(0);
            p.Labs.GameTickLabResearchMode(0);
            Assert.Equal(new[] { 80, 0 }, asm.incServed);
            Assert.Equal(0, PlanetSpray.ActiveHubCount);
        }

        [Fact]
        public void OnlyOurTowersHoldingProliferatorsBoost()
        {
            var p = new Planet(102, (2103, 1143, 50), (9600, 1101, 50), (9600, 0, 0));
            host.Pass();
            p.Assemblers.GameTick(0);
            Assert.Equal(new[] { 0, 0 }, p.Assemblers.assemblerPool[1].incServed);
            Assert.Equal(0, PlanetSpray.ActiveHubCount);
        }

        [Fact]
        public void HubRules()
        {
            var a = new Planet(103, (9600, 1141, 5));
            var towers = new List<StationComponent> { a.Factory.transport.stationPool[1] };
            PlanetSpray.Sync(a.Factory, towers);
            // Stock of 1141 gives 12 uses per item, so 5 items hold 60 and the resync after taking
            // 7 leaves 53.
            Assert.Equal(7, PlanetSpray.Take(103, 7));
            PlanetSpray.Sync(a.Factory, towers);
            Assert.Equal(5 * 12 - 7, Remaining(103));

            // A switch of proliferator type drops the old type's carried and newly taken uses.
            Assert.Equal(5, PlanetSpray.Take(103, 5));
            a.Factory.transport.stationPool[1].storage[0].itemId = 1142;
            PlanetSpray.Sync(a.Factory, towers);
            Assert.Equal(2, PlanetSpray.Level(103));
            // After the switch the full 5 × 24 uses count again; the 5 just taken are not
            // deducted.
            Assert.Equal(5 * 24, Remaining(103));

            // A planet with no hub of its own draws from the one active hub, and from none when two are.
            Assert.Equal(2, PlanetSpray.Level(999));
            Assert.Equal(1, PlanetSpray.Take(999, 1));
            var b = new Planet(104, (9600, 1143, 1));
            PlanetSpray.Sync(b.Factory, new List<StationComponent> { b.Factory.transport.stationPool[1] });
            Assert.Equal(0, PlanetSpray.Level(999));
            Assert.Equal(0, PlanetSpray.Take(999, 1));
            // Both planets are synced with no towers because hub state is static and outlives this
            // test.
            PlanetSpray.Sync(a.Factory, null);
            PlanetSpray.Sync(b.Factory, null);
        }

        [Fact]
        public void EveryTenthPassLogsTheSummary()
        {
            GameMain.data = null;
            var log = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(log);
            try { for (int i = 0; i < 10; i++) host.Pass(); }
            finally { Console.SetOut(stdout); }
            string summary = "累计喷涂=" + BuildingSpray.SprayCount + " 有料输入槽=" + BuildingSpray.ScanCount + " 活动塔=0";
            // Over ten passes, exactly one output line may carry the summary.
            Assert.Single(log.ToString().Split('\n'), l => l.Contains(summary));
        }
    }
}
