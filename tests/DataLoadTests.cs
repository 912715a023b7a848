/*
 * Checks, against the shared host fixture, what the plug-in adds once the game's data is loaded:
 * item 9600 with its build slot, model and recipe 9601, the recipe's unlock, and icon slots. The
 * tests read the global tables left by Host's constructor, so they rely on the collection fixture
 * having run Awake, the data load and a new game first. The icon test swaps GameMain.iconSet and
 * clears a private static flag, then puts the atlas back in a finally block.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GlobalProliferatorSupply.Tests
{
    [Collection("Host")]
    public class DataLoadTests
    {
        private readonly Host host;
        public DataLoadTests(Host host) { this.host = host; }

        [Fact]
        public void RegistersTheTowersModelItemAndRecipe()
        {
            ItemProto tower = LDB.items.Select(2103), item = LDB.items.Select(9600);
            Assert.Equal("全球增产剂供应", item.name);
            Assert.Equal(PluginConstants.ITEM_DESC, item.description);
            Assert.Equal(GPSPlugin.TabIndex * 1000 + 101, item.GridIndex);
            // With the stub tower's BuildIndex 501 this gives 500; 501 is the tower's, so the
            // expected slot is 502, the first of 501 to 512 no other item uses.
            int hundred = tower.BuildIndex / 100 * 100;
            // The build bar shows columns 1 to 12 of a row, never column zero.
            int free = Enumerable.Range(hundred + 1, 12).First(b => !LDB.items.dataArray.Any(i => i.ID != 9600 && i.BuildIndex == b));
            Assert.Equal(free, item.BuildIndex);
            Assert.Equal(Registry.ModelId, item.ModelIndex);
            // Host ran StaticLoad before the data load and it returns early once staticLoaded is
            // set, so this entry can only come from the plug-in itself.
            Assert.Equal(9600, UIBuildMenu.protoIds[item.BuildIndex / 100, item.BuildIndex % 100]);
            Assert.Equal(tower.BuildIndex / 100, item.BuildIndex / 100);

            PrefabDesc pd = LDB.models.Select(Registry.ModelId).prefabDesc;
            Assert.True(pd.isStation);
            // The tuple compares all three station limits in one assertion.
            Assert.Equal((1, 30000, 0), (pd.stationMaxItemKinds, pd.stationMaxItemCount, pd.stationMaxShipCount));
            // The plug-in's model must carry its own tinted material, while the tower keeps the
            // grey 0.9 colour set in LDB's static constructor.
            Material own = LDB.models.Select(tower.ModelIndex).prefabDesc.materials[0];
            Assert.NotSame(own, pd.materials[0]);
            Assert.Equal(new Color(0.2f, 0.4f, 1f, 1f), pd.materials[0].GetColor("_Color"));
            Assert.Equal(new Color(0.9f, 0.9f, 0.9f, 1f), own.GetColor("_Color"));
            // Host filled this array before the data load and InitPrefabDescArray returns early
            // once filled, so the slot must have been set by the plug-in.
            Assert.Same(pd, PlanetFactory.PrefabDescByModelIndex[Registry.ModelId]);

            RecipeProto recipe = LDB.recipes.Select(9601);
            Assert.Equal(new[] { 2103, 1144 }, recipe.Items);
            Assert.Equal(new[] { 1, 100 }, recipe.ItemCounts);
            Assert.Equal(new[] { 9600 }, recipe.Results);
            Assert.Equal(new[] { 1 }, recipe.ResultCounts);
            Assert.Equal(600, recipe.TimeSpend);
            // In the stub table this is recipe 95 and tech 1604, which starts with UnlockRecipes
            // {95}; Single then asserts 9601 appears there exactly once.
            TechProto tech = LDB.recipes.dataArray.First(r => r.Results[0] == 2103).preTech;
            Assert.Same(tech, recipe.preTech);
            Assert.Single(tech.UnlockRecipes, 9601);
        }

        [Fact]
        public void NewGameUnlocksTheRecipe()
        {
            Assert.Contains(9601, GameMain.history.recipeUnlocked);
            var h = new GameHistoryData();
            h.Init();
            // Emptying the set leaves only RecipeUnlocked's own answer: true for 9601 but false
            // for 95, so it does not simply report every recipe as unlocked.
            h.recipeUnlocked.Clear();
            Assert.True(h.RecipeUnlocked(9601));
            Assert.False(h.RecipeUnlocked(95));
        }

        [Fact]
        public void AtlasHoldsTheTowersIcons()
        {
            Sprite sprite = LDB.items.Select(2103).iconSprite;
            Assert.Same(sprite, LDB.items.Select(9600).iconSprite);
            Assert.Same(sprite, LDB.recipes.Select(9601).iconSprite);
            Assert.NotEqual(0u, GameMain.iconSet.itemIconIndex[9600]);
            Assert.NotEqual(0u, GameMain.iconSet.recipeIconIndex[9601]);

            // An atlas built before the data load is rebuilt by the plug-in's next pass.
            IconSet current = GameMain.iconSet;
            // EarlyAtlas was created before the data load, so its recipe array is sized by the
            // stub's highest recipe ID, 95, giving length 96.
            Assert.True(host.EarlyAtlas.recipeIconIndex.Length <= 9601);
            // Clears the plug-in's iconEnsured flag so that the next pass redoes its icon work on
            // the swapped-in atlas.
            typeof(GPSPlugin).GetField("iconEnsured", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            GameMain.iconSet = host.EarlyAtlas;
            try { host.Pass(); }
            finally { GameMain.iconSet = current; }
            Assert.NotEqual(0u, host.EarlyAtlas.recipeIconIndex[9601]);
            Assert.NotEqual(0u, host.EarlyAtlas.itemIconIndex[9600]);
        }
    }
}
