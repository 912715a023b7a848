using System;
using System.Reflection;
using GlobalProliferatorSupply;
using UnityEngine;
using xiaoye97;
using Xunit;

namespace GlobalProliferatorSupply.Tests
{
    // Plays the host once for all tests: the loader's Awake, the game's data load, then a new game.
    public class Host
    {
        public readonly GPSPlugin Plugin = new GPSPlugin();
        public readonly IconSet EarlyAtlas = new IconSet();
        private static readonly MethodInfo update = typeof(GPSPlugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

        public Host()
        {
            typeof(GPSPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
            // The game's own tables, built before the mods' protos are added.
            EarlyAtlas.Create();
            UIBuildMenu.StaticLoad();
            PlanetFactory.InitPrefabDescArray();
            LDBTool.OnGameDataLoaded();
            GameMain.history = new GameHistoryData();
            GameMain.history.Init();
            GameMain.history.SetForNewGame();
            GameMain.iconSet = new IconSet();
            GameMain.iconSet.Create();
        }

        // One pass of the plug-in: Update runs every frame and does its work on every 60th.
        public void Pass()
        {
            for (int i = 0; i < 60; i++) update.Invoke(Plugin, null);
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<Host> { }

    // A planet of a test's own: towers as (item built, item stored, count), one assembler and one lab.
    public class Planet
    {
        public readonly PlanetFactory Factory;
        public readonly FactorySystem Assemblers, Labs;

        public Planet(int planetId, params (int builtItem, int itemId, int count)[] towers)
        {
            var stations = new StationComponent[towers.Length + 1];
            var entities = new EntityData[towers.Length + 1];
            for (int i = 1; i <= towers.Length; i++)
            {
                var t = towers[i - 1];
                entities[i] = new EntityData { protoId = t.builtItem, modelIndex = LDB.items.Select(t.builtItem).ModelIndex };
                stations[i] = new StationComponent { id = i, entityId = i, storage = new[] { new StationStore { itemId = t.itemId, count = t.count } } };
            }
            Factory = new PlanetFactory { planetId = planetId, transport = new PlanetTransport { stationPool = stations }, entityPool = entities };
            Assemblers = new FactorySystem { factory = Factory, assemblerCursor = 2,
                assemblerPool = new[] { default, new AssemblerComponent { id = 1, served = new[] { 10, 5 }, incServed = new int[2] } } };
            Labs = new FactorySystem { factory = Factory, labCursor = 2,
                labPool = new[] { default, new LabComponent { id = 1, served = new[] { 10, 5 }, incServed = new int[2] } } };
            GameMain.data = new GameData { factories = new[] { Factory }, factoryCount = 1 };
            GameMain.localPlanet = new PlanetData { factory = Factory };
        }

        public StationStore Store(int station) => Factory.transport.stationPool[station].storage[0];
    }
}
