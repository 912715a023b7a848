// Stand-in for the game (a host): the data tables, the planet and factory structures, and the UI pieces that src/ patches.
// It keeps a small table of the game's own protos and does none of the game's own production or rendering.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static PlanetData localPlanet;
    public static GameHistoryData history;
    public static IconSet iconSet;
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount;
}

public class PlanetData
{
    public PlanetFactory factory;
}

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex;

    public int planetId;
    public PlanetTransport transport;
    public EntityData[] entityPool;

    public static void InitPrefabDescArray()
    {
        if (PrefabDescByModelIndex != null) return;
        int max = 0;
        foreach (ModelProto m in LDB.models.dataArray) if (m.ID > max) max = m.ID;
        PrefabDescByModelIndex = new PrefabDesc[max + 1];
        foreach (ModelProto m in LDB.models.dataArray) PrefabDescByModelIndex[m.ID] = m.prefabDesc;
    }
}

public class PlanetTransport
{
    public StationComponent[] stationPool;
}

public class StationComponent
{
    public int id;
    public int entityId;
    public StationStore[] storage;
}

public struct StationStore
{
    public int itemId;
    public int count;
}

public struct EntityData
{
    public int protoId;
    public int modelIndex;
}

public struct AssemblerComponent
{
    public int id;
    public int[] served;
    public int[] incServed;
}

public struct LabComponent
{
    public int id;
    public int[] served;
    public int[] incServed;
}

public class FactorySystem
{
    public PlanetFactory factory;
    public AssemblerComponent[] assemblerPool;
    public int assemblerCursor;
    public LabComponent[] labPool;
    public int labCursor;

    // The game's production is not rebuilt: these ticks are where the game's frame calls the factory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTickLabResearchMode(long time) { }
}

public class Proto
{
    public int ID;
    public string Name;
    public string name;
    public string SID;
    public string sid;
}

public enum ERecipeType { Smelt = 1, Assemble = 4 }

public class ItemProto : Proto
{
    public string Description, description, IconPath;
    public int Type, StackSize, GridIndex, BuildIndex, ModelIndex, ModelCount, HpMax, BuildMode;
    public int PreTechOverride, UnlockKey, Grade, Ability;
    public bool IsEntity, CanBuild;
    public int[] Upgrades, DescFields;
    public PrefabDesc prefabDesc;
    public List<RecipeProto> recipes;
    public List<int> rawMats;
    internal Sprite _iconSprite;
    public Sprite iconSprite { get { return _iconSprite; } }

    /// <summary>
    /// Preload does nothing in this stub, so name, description and icon stay as set on the proto;
    /// the game's Preload fills them in from the proto's names and paths.
    /// </summary>
    public void Preload(int index) { }

    /// <summary>
    /// These bodies are empty in this stub, while the game's fill static lookup tables from the
    /// item table.
    /// </summary>
    public static void InitConstructableItems() { }
    public static void InitItemIds() { }
    public static void InitItemIndices() { }
    public static void InitProductionMask() { }
}

public class RecipeProto : Proto
{
    public string Description, description, IconPath;
    public ERecipeType Type;
    public bool Handcraft, Explicit;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public TechProto preTech;
    internal Sprite _iconSprite;
    public Sprite iconSprite { get { return _iconSprite; } }

    /// <summary>
    /// Empty in this stub, unlike the game's Preload, which sets the recipe's display name and
    /// icon.
    /// </summary>
    public void Preload(int index) { }
}

public class ModelProto : Proto
{
    public int ObjectType, RuinType, RendererType, HpMax, Order;
    public string PrefabPath;
    public Bounds meshBounds;
    public PrefabDesc prefabDesc;

    /// <summary>
    /// Empty in this stub; the game's versions compute model indices and orders from the model
    /// table.
    /// </summary>
    public static void InitMaxModelIndex() { }
    public static void InitModelIndices() { }
    public static void InitModelOrders() { }
}

public class TechProto : Proto
{
    public int[] UnlockRecipes;
}

public class PrefabDesc
{
    public static readonly PrefabDesc none = new PrefabDesc();

    public GameObject prefab, colliderPrefab;
    public Material[][] lodMaterials;
    public Material[] materials;
    public object[] colliders, buildColliders;
    public object buildCollider;
    public bool hasBuildCollider, dragBuild, isStation, isCollectStation, isVeinCollector;
    public float dragBuildDist, blueprintBoxSize, roughHeight, roughWidth, roughRadius, barHeight, barWidth;
    public long idleEnergyPerTick, workEnergyPerTick, stationMaxEnergyAcc;
    public int modelIndex, stationMaxDroneCount, stationMaxItemCount, stationMaxItemKinds, stationMaxShipCount;

    public PrefabDesc() { }

    public PrefabDesc(int modelIndex, GameObject prefab) : this(modelIndex, prefab, null) { }

    /// <summary>
    /// The game's constructor also reads the building's settings from the prefab's components; this
    /// one keeps only the index, the two prefabs and a copy of the materials, so fields such as
    /// isStation and the station limits come from the caller's initializer.
    /// </summary>
    public PrefabDesc(int modelIndex, GameObject prefab, GameObject colliderPrefab)
    {
        this.modelIndex = modelIndex;
        this.prefab = prefab;
        this.colliderPrefab = colliderPrefab;
        // Each desc gets its own array of the prefab's materials, as the engine hands out a fresh one.
        materials = (Material[])prefab.sharedMaterials.Clone();
    }
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    private Dictionary<int, int> indices = new Dictionary<int, int>();

    public ProtoSet(params T[] protos)
    {
        dataArray = protos;
        OnAfterDeserialize();
    }

    public T Select(int id)
    {
        return indices.TryGetValue(id, out int i) && i < dataArray.Length ? dataArray[i] : null;
    }

    public void OnAfterDeserialize()
    {
        indices = new Dictionary<int, int>();
        for (int i = 0; i < dataArray.Length; i++) indices[dataArray[i].ID] = i;
    }

    // host: what LDBTool uses to add a proto to the set.
    public void Add(T proto)
    {
        T[] grown = new T[dataArray.Length + 1];
        Array.Copy(dataArray, grown, dataArray.Length);
        grown[dataArray.Length] = proto;
        dataArray = grown;
        OnAfterDeserialize();
    }
}

public static class LDB
{
    public static ProtoSet<ModelProto> models;
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<RecipeProto> recipes;

    // The game's own small table: the logistics tower with its model, recipe and tech, the spray coater,
    // the three proliferators, an ore and an ingot.
    static LDB()
    {
        Material towerMat = new Material();
        towerMat.SetColor("_Color", new Color(0.9f, 0.9f, 0.9f, 1f));
        GameObject prefab = new GameObject { sharedMaterials = new[] { towerMat } };
        PrefabDesc towerDesc = new PrefabDesc(50, prefab, new GameObject())
        {
            hasBuildCollider = true, isStation = true, roughRadius = 8f, idleEnergyPerTick = 1200,
            stationMaxDroneCount = 50, stationMaxEnergyAcc = 180000000, stationMaxItemCount = 5000,
            stationMaxItemKinds = 5, stationMaxShipCount = 10,
        };
        models = new ProtoSet<ModelProto>(
            new ModelProto { ID = 50, Name = "50", PrefabPath = "Entities/Prefabs/logistic-station", HpMax = 1500, prefabDesc = towerDesc });

        TechProto tech = new TechProto { ID = 1604, Name = "行星物流系统", name = "行星物流系统", UnlockRecipes = new[] { 95 } };
        recipes = new ProtoSet<RecipeProto>(
            new RecipeProto { ID = 1, Name = "铁块", name = "铁块", Type = ERecipeType.Smelt, TimeSpend = 60,
                Items = new[] { 1001 }, ItemCounts = new[] { 1 }, Results = new[] { 1101 }, ResultCounts = new[] { 1 } },
            new RecipeProto { ID = 95, Name = "行星内物流运输站", name = "行星内物流运输站", Type = ERecipeType.Assemble, TimeSpend = 1200,
                Items = new[] { 1101 }, ItemCounts = new[] { 40 }, Results = new[] { 2103 }, ResultCounts = new[] { 1 }, preTech = tech });

        items = new ProtoSet<ItemProto>(
            new ItemProto { ID = 1001, Name = "铁矿", name = "铁矿", StackSize = 100 },
            new ItemProto { ID = 1101, Name = "铁块", name = "铁块", StackSize = 100 },
            new ItemProto { ID = 1141, Name = "增产剂 Mk.I", name = "增产剂 Mk.I", StackSize = 200, Ability = 1, HpMax = 12 },
            new ItemProto { ID = 1142, Name = "增产剂 Mk.II", name = "增产剂 Mk.II", StackSize = 200, Ability = 2, HpMax = 24 },
            new ItemProto { ID = 1143, Name = "增产剂 Mk.III", name = "增产剂 Mk.III", StackSize = 200, Ability = 4, HpMax = 60 },
            new ItemProto { ID = 1144, Name = "喷涂机", name = "喷涂机", StackSize = 50, IsEntity = true, CanBuild = true, BuildIndex = 407 },
            new ItemProto { ID = 2103, Name = "行星内物流运输站", name = "行星内物流运输站", Type = 6, StackSize = 10, GridIndex = 2601,
                BuildIndex = 501, ModelIndex = 50, ModelCount = 1, HpMax = 1500, IsEntity = true, CanBuild = true, BuildMode = 1,
                IconPath = "Icons/ItemRecipe/logistic-station", DescFields = new[] { 11, 12 },
                _iconSprite = new Sprite() });
        foreach (ItemProto it in items.dataArray)
            if (it._iconSprite == null) it._iconSprite = new Sprite();
    }
}

public static class UIBuildMenu
{
    public static bool staticLoaded;
    // host: the build menu's table, [category, slot] -> item ID.
    public static int[,] protoIds;

    public static void StaticLoad()
    {
        if (staticLoaded) return;
        protoIds = new int[16, 100];
        foreach (ItemProto it in LDB.items.dataArray)
        {
            int category = it.BuildIndex / 100;
            if (it.BuildIndex > 0 && category < 16) protoIds[category, it.BuildIndex % 100] = it.ID;
        }
        staticLoaded = true;
    }
}

public class IconSet
{
    public uint[] itemIconIndex;
    public uint[] recipeIconIndex;
    private bool loaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Create()
    {
        if (loaded) return;
        uint slot = 1;
        itemIconIndex = new uint[MaxId(LDB.items.dataArray) + 1];
        foreach (ItemProto it in LDB.items.dataArray) if (it.iconSprite != null) itemIconIndex[it.ID] = slot++;
        recipeIconIndex = new uint[MaxId(LDB.recipes.dataArray) + 1];
        foreach (RecipeProto r in LDB.recipes.dataArray) if (r.iconSprite != null) recipeIconIndex[r.ID] = slot++;
        loaded = true;
    }

    private static int MaxId(Proto[] protos)
    {
        int max = 0;
        foreach (Proto p in protos) if (p.ID > max) max = p.ID;
        return max;
    }
}

public class GameHistoryData
{
    public HashSet<int> recipeUnlocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init() { recipeUnlocked = new HashSet<int>(); }

    // A new game starts with the recipes that need no tech.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForNewGame()
    {
        foreach (RecipeProto r in LDB.recipes.dataArray) if (r.preTech == null) recipeUnlocked.Add(r.ID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RecipeUnlocked(int recipeId) { return recipeUnlocked.Contains(recipeId); }

    public bool ItemUnlocked(int itemId)
    {
        foreach (int id in recipeUnlocked)
        {
            RecipeProto r = LDB.recipes.Select(id);
            if (r != null && Array.IndexOf(r.Results, itemId) >= 0) return true;
        }
        return false;
    }
}

public class UIStationWindow : MonoBehaviour
{
    public PlanetTransport transport;
    private int _stationId;

    // host: which station the window is for, set before it opens.
    public int stationId { get { return _stationId; } set { _stationId = value; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
        gameObject.SetActive(true);
        RefreshTrans(transport.stationPool[_stationId]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTrans(StationComponent station) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() { gameObject.SetActive(false); }
}

public class UIStationStorage
{
    public StationComponent station;
    public int index;

    // The picker returns here: the picked item goes into this storage slot.
    public void OnItemPickerReturn(ItemProto item)
    {
        if (item != null) station.storage[index].itemId = item.ID;
    }
}

public class UIItemPicker
{
    public Action<ItemProto> onReturn;
    private uint[] indexArray = new uint[256];
    private ItemProto[] protoArray = new ItemProto[256];

    /// <summary>
    /// This stub fills slots in table order with every item; the game's picker places only unlocked
    /// items of the shown tab, at positions taken from their GridIndex.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshIcons()
    {
        Array.Clear(indexArray, 0, indexArray.Length);
        Array.Clear(protoArray, 0, protoArray.Length);
        uint[] icons = GameMain.iconSet != null ? GameMain.iconSet.itemIconIndex : null;
        int slot = 0;
        foreach (ItemProto it in LDB.items.dataArray)
        {
            if (slot >= protoArray.Length) break;
            indexArray[slot] = icons != null && it.ID < icons.Length ? icons[it.ID] : 0;
            protoArray[slot++] = it;
        }
    }
}
