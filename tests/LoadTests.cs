/*
 * Checks that Awake, run once by the shared host, registered the plug-in's tab and put Harmony
 * patches under one owner id on each of ten game methods.
 */
using System.Linq;
using CommonAPI.Systems;
using HarmonyLib;
using Xunit;

namespace GlobalProliferatorSupply.Tests
{
    [Collection("Host")]
    public class LoadTests
    {
        public LoadTests(Host host) { }

        [Fact]
        public void AwakeRegistersTheTabAndAllFivePatchSets()
        {
            Assert.Equal("全球供应", TabSystem.GetTab("gps:GlobalSupplyTab").name);
            // 3 is the stub TabSystem's first index, so this tab was the first one registered.
            Assert.Equal(3, GPSPlugin.TabIndex);
            var patched = new[]
            {
                AccessTools.Method(typeof(UIStationWindow), "_OnOpen"), AccessTools.Method(typeof(UIStationWindow), "RefreshTrans"),
                AccessTools.Method(typeof(UIStationWindow), "_OnClose"), AccessTools.Method(typeof(GameHistoryData), "Init"),
                AccessTools.Method(typeof(GameHistoryData), "SetForNewGame"), AccessTools.Method(typeof(GameHistoryData), "RecipeUnlocked"),
                AccessTools.Method(typeof(UIItemPicker), "RefreshIcons"), AccessTools.Method(typeof(FactorySystem), "GameTick"),
                AccessTools.Method(typeof(FactorySystem), "GameTickLabResearchMode"), AccessTools.Method(typeof(IconSet), "Create"),
            };
            // GetPatchInfo gives null for a method with no patches; the ?. and == true turn that
            // into a failed assertion carrying the method's name.
            foreach (var m in patched)
                Assert.True(Harmony.GetPatchInfo(m)?.Owners.Contains("com.seltavia.globalproliferatorsupply") == true, m.Name);
        }
    }
}
