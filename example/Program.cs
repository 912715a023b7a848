// Plays the host's part: the loader, the game's data load and new game, one small planet, frames and windows,
// and DSPModSave's save and load. It prints the plug-in's own log lines, then what happened.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GlobalProliferatorSupply;
using xiaoye97;

const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

// The loader: create the plug-in and call its Awake.
var plugin = new GPSPlugin();
typeof(GPSPlugin).GetMethod("Awake", Private).Invoke(plugin, null);

// The game: its data is loaded, then a new game starts.
LDBTool.OnGameDataLoaded();
GameMain.history = new GameHistoryData();
GameMain.history.Init();
GameMain.history.SetForNewGame();
GameMain.iconSet = new IconSet();
GameMain.iconSet.Create();

// One planet: a 9600 tower with Mk.III proliferators, a plain 2103 tower, an assembler and a lab.
ItemProto ours = LDB.items.Select(9600);
var transport = new PlanetTransport { stationPool = new[] { null,
    new StationComponent { id = 1, entityId = 1, storage = new[] { new StationStore { itemId = 1143, count = 20 } } },
    new StationComponent { id = 2, entityId = 2, storage = new[] { new StationStore { itemId = 1101, count = 100 } } } } };
var factory = new PlanetFactory { planetId = 1, transport = transport, entityPool = new[] { default,
    new EntityData { protoId = 9600, modelIndex = ours.ModelIndex },
    new EntityData { protoId = 2103, modelIndex = LDB.items.Select(2103).ModelIndex } } };
var system = new FactorySystem { factory = factory, assemblerCursor = 2, labCursor = 2,
    assemblerPool = new[] { default, new AssemblerComponent { id = 1, served = new[] { 0, 0 }, incServed = new int[2] } },
    labPool = new[] { default, new LabComponent { id = 1, served = new[] { 0, 0 }, incServed = new int[2] } } };
GameMain.data = new GameData { factories = new[] { factory }, factoryCount = 1 };
GameMain.localPlanet = new PlanetData { factory = factory };
var asm = system.assemblerPool[1];
var lab = system.labPool[1];
string Inc(int[] inc) => "{" + string.Join(", ", inc) + "}";
string before = "assembler incServed=" + Inc(asm.incServed) + " lab incServed=" + Inc(lab.incServed) + " tower stock=" + transport.stationPool[1].storage[0].count;

// 600 frames: the engine calls Update, the game ticks its factory; inputs keep arriving at the buildings.
MethodInfo update = typeof(GPSPlugin).GetMethod("Update", Private);
for (int frame = 1; frame <= 600; frame++)
{
    if (frame % 10 == 0)
        for (int k = 0; k < 2; k++) { asm.served[k] += 5; lab.served[k] += 3; }
    update.Invoke(plugin, null);
    system.GameTick(frame);
}
string after = "assembler incServed=" + Inc(asm.incServed) + " lab incServed=" + Inc(lab.incServed) + " tower stock=" + transport.stationPool[1].storage[0].count;

// The windows: the station window on each tower, and the item picker from each tower's storage.
var window = new UIStationWindow { transport = transport };
string[] pickers = new string[3];
for (int s = 1; s <= 2; s++)
{
    window.stationId = s;
    window._OnOpen();
    var picker = new UIItemPicker { onReturn = new UIStationStorage { station = transport.stationPool[s] }.OnItemPickerReturn };
    picker.RefreshIcons();
    var listed = (ItemProto[])typeof(UIItemPicker).GetField("protoArray", Private).GetValue(picker);
    pickers[s] = string.Join(", ", listed.Where(p => p != null).Select(p => p.ID));
    window._OnClose();
}

// DSPModSave: export the plug-in's block, import it back, and tell it of a save without one.
var stream = new MemoryStream();
plugin.Export(new BinaryWriter(stream));
byte[] block = stream.ToArray();
stream.Position = 0;
plugin.Import(new BinaryReader(stream));
plugin.IntoOtherSave();

RecipeProto recipe = LDB.recipes.Select(9601);
Console.WriteLine();
Console.WriteLine("tab index: " + GPSPlugin.TabIndex);
Console.WriteLine("item 9600: " + ours.name + " GridIndex=" + ours.GridIndex + " BuildIndex=" + ours.BuildIndex + " ModelIndex=" + ours.ModelIndex);
Console.WriteLine("recipe 9601: " + recipe.name + " GridIndex=" + recipe.GridIndex + " ingredients="
    + string.Join(" + ", recipe.Items.Select((id, i) => id + "x" + recipe.ItemCounts[i])) + " -> " + recipe.Results[0] + "x" + recipe.ResultCounts[0] + " in " + recipe.TimeSpend + " ticks");
Console.WriteLine("recipe 9601 unlocked: " + GameMain.history.RecipeUnlocked(9601) + ", icon slot " + GameMain.iconSet.recipeIconIndex[9601]);
Console.WriteLine("before: " + before);
Console.WriteLine("after 600 frames: " + after);
Console.WriteLine("picker from the 9600 tower: " + pickers[1]);
Console.WriteLine("picker from the 2103 tower: " + pickers[2]);
Console.WriteLine("save block: " + BitConverter.ToString(block) + " (" + block.Length + " bytes, read back " + stream.Position + ")");
