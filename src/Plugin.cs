/*
 * Adds a station building cloned from an existing station item, with its own model, item and
 * handcraft recipe, and patches game UI and systems around it. Awake registers a build-menu tab,
 * hooks Registry into the LDBTool data-add actions and applies each Harmony patch class on its
 * own. Registry.OnPreAddData queues the cloned model, item and recipe; OnPostAddData then preloads
 * them and rebuilds the game's static lookup tables and build menu. Update runs its body once
 * every 60 frames: it forces the recipe unlocked, checks the icon atlas once, calls
 * SupplyManager.Tick and logs counters. The tab must be registered before Registry runs, because
 * the item and recipe GridIndex are computed from GPSPlugin.TabIndex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace GlobalProliferatorSupply
{
    /// <summary>
    /// Entry point. Through IModCanSave, Export and Import take part in save data; the block here
    /// holds a single int.
    /// </summary>
    [BepInPlugin(PluginConstants.GUID, PluginConstants.NAME, PluginConstants.VERSION)]
    [BepInDependency("dsp.common-api.CommonAPI")]
    [BepInDependency("crecheng.DSPModSave")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency("TabSystem")]
    [BepInProcess("DSPGAME.exe")]
    public class GPSPlugin : BaseUnityPlugin, IModCanSave
    {
        /// <summary>
        /// Assigned in Awake. Registry and every patch class log through it, so any of them running
        /// before Awake would dereference null.
        /// </summary>
        internal static ManualLogSource Log;
        // 分页索引在 Awake 注册后回填；注册前为 -1
        internal static int TabIndex = -1;
        /// <summary>
        /// Counts Update calls. It wraps at 60, so the body of Update runs once per 60 frames.
        /// </summary>
        private int tick;
        /// <summary>
        /// Counts 60-frame passes while a game is loaded. The summary logs every 10 passes, which
        /// is 600 frames (ten seconds at 60 fps).
        /// </summary>
        private static int summarySec;
        /// <summary>
        /// Both one-shot flags are set before their try blocks, so a check that throws is never
        /// retried.
        /// </summary>
        private static bool recipeEnsured;
        private static bool iconEnsured;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("[GPS] v2.3.0 加载中...");

            // If registration throws, TabIndex stays -1 and RegisterItem and RegisterRecipe fall
            // back to tab 1 when computing GridIndex.
            try
            {
                // 注册独立分页（主建筑菜单新增「全球供应」）
                // 先于 Harmony 与 LDBTool，保证 9600/9601 的分页索引已写入
                TabIndex = TabSystem.RegisterTab(PluginConstants.TAB_ID, new TabData(PluginConstants.TAB_NAME, PluginConstants.TAB_ICON));
                Log.LogInfo("[GPS] 分页「全球供应」索引=" + TabIndex);
            }
            catch (Exception ex)
            {
                Log.LogError("[GPS] 分页注册失败: " + ex.Message);
            }

            // LDBTool 的数据注册钩子（注册物品/模型/配方）
            LDBTool.PreAddDataAction += Registry.OnPreAddData;
            // Pre queues new protos with PreAddProto. Post runs after they are in the tables and
            // rebuilds the derived caches, so the two handlers must stay paired.
            LDBTool.PostAddDataAction += Registry.OnPostAddData;

            // Patches are owned under the plugin GUID, so they can be identified or removed as one
            // group.
            Harmony h = new Harmony(PluginConstants.GUID);

            // 每类补丁独立应用；任何一类失败不会连锁导致其它类静默失效
            PatchSafe(h, typeof(StationWindowPatches));
            PatchSafe(h, typeof(RecipeUnlockPatches));
            PatchSafe(h, typeof(PickerRestrictPatches));
            PatchSafe(h, typeof(FactorySprayPatch));
            PatchSafe(h, typeof(IconSetPatches));

            // 诊断：统计 FactorySystem.GameTick 最终生效的补丁数量
            LogPatchInfo(typeof(FactorySystem), "GameTick");

            Log.LogInfo("[GPS] v2.3.0 加载完成");
        }

        /// <summary>
        /// CreateClassProcessor applies only the Harmony-annotated methods of t. An exception is
        /// logged by class name and swallowed, so Awake continues with the next class.
        /// </summary>
        private static void PatchSafe(Harmony h, Type t)
        {
            try
            {
                h.CreateClassProcessor(t).Patch();
                Log.LogInfo("[GPS] 补丁 " + t.Name + " 已应用");
            }
            catch (Exception ex)
            {
                Log.LogError("[GPS] 补丁 " + t.Name + " 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sums prefixes and postfixes over every declared overload with the given name.
        /// Transpilers and finalizers are not counted, and any exception is dropped because the
        /// result is only logged.
        /// </summary>
        private static void LogPatchInfo(Type type, string name)
        {
            try
            {
                // 用 GetDeclaredMethods 避免模糊参数匹配失败
                int n = 0;
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
                {
                    if (m.Name != name) continue;
                    Patches p = Harmony.GetPatchInfo(m);
                    // GetPatchInfo returns null for an unpatched method. For example, two
                    // overloads, one with a single postfix and one unpatched, give n = 1.
                    n += (p == null) ? 0 : p.Postfixes.Count + p.Prefixes.Count;
                }
                Log.LogInfo("[GPS] 补丁校验 " + type.Name + "." + name + " => " + n);
            }
            catch (Exception) { }
        }

        private void Update()
        {
            // The first 59 calls return at once; the 60th resets tick and does the work.
            if (++tick < 60) return;
            tick = 0;

            // History is null until game data exists, so this waits until a game is loaded. It
            // then adds the recipe ID to the unlocked collection once per process.
            if (!recipeEnsured && GameMain.history != null)
            {
                recipeEnsured = true;
                try
                {
                    if (GameMain.history.recipeUnlocked != null) GameMain.history.recipeUnlocked.Add(PluginConstants.RECIPE_ID);
                    Log.LogInfo("[GPS] 配方 9601 已强制解锁");
                }
                catch (Exception) { }
            }

            // Waits for both the icon set and the registered recipe proto, so the index lookup
            // below has something to check.
            if (!iconEnsured && GameMain.iconSet != null && LDB.recipes.Select(PluginConstants.RECIPE_ID) != null)
            {
                iconEnsured = true;
                try
                {
                    IconSet ic = GameMain.iconSet;
                    // A rebuild is needed when the recipe icon table is missing, is too short to
                    // index RECIPE_ID, or holds 0 at that index, which is taken as no icon. For
                    // example, a table of length 9601 fails the length test for ID 9601.
                    bool needRebuild = ic.recipeIconIndex == null || ic.recipeIconIndex.Length <= PluginConstants.RECIPE_ID ||
                                       ic.recipeIconIndex[PluginConstants.RECIPE_ID] == 0;
                    if (needRebuild)
                    {
                        // The loaded flag is searched among public and non-public instance fields.
                        // If it is absent, the reset is skipped and Create is still called, which
                        // also triggers IconSetPatches.Create first.
                        FieldInfo f = typeof(IconSet).GetField("loaded", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (f != null) f.SetValue(ic, false);
                        ic.Create();
                        Log.LogInfo("[GPS] 图集已重建以收录配方图标");
                    }
                    else
                    {
                        Log.LogInfo("[GPS] 图集已包含配方图标 idx=" + ic.recipeIconIndex[PluginConstants.RECIPE_ID]);
                    }
                    // Diagnostic only. A GridIndex of -1 in the log means the recipe proto was not
                    // found.
                    RecipeProto recipe = LDB.recipes.Select(PluginConstants.RECIPE_ID);
                    Log.LogInfo("[GPS] 配方状态：GridIndex=" + (recipe != null ? recipe.GridIndex : -1) +
                                " 解锁=" + (GameMain.history != null && GameMain.history.RecipeUnlocked(PluginConstants.RECIPE_ID)) +
                                " 物品解锁=" + (GameMain.history != null && GameMain.history.ItemUnlocked(PluginConstants.ITEM_ID)));
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[GPS] 图集检查异常: " + ex.Message);
                }
            }

            // Runs on every 60-frame pass, whether or not a game is loaded. Exceptions become
            // warnings so Update keeps running.
            try { SupplyManager.Tick(); }
            catch (Exception ex) { Log.LogWarning("[GPS] 无线供应异常: " + ex.Message); }

            // 诊断：定时输出累计喷涂次数，验证增产剂是否真的在生效
            if (GameMain.history != null && ++summarySec >= 10)
            {
                summarySec = 0;
                Log.LogInfo("[GPS] 累计喷涂=" + BuildingSpray.SprayCount +
                            " 有料输入槽=" + BuildingSpray.ScanCount +
                            " 活动塔=" + PlanetSpray.ActiveHubCount);
            }
        }

        /// <summary>
        /// Export writes one int. Import reads and discards one int, which keeps the stream aligned
        /// with what Export wrote. IntoOtherSave does nothing.
        /// </summary>
        public void Export(BinaryWriter w) { w.Write(1); }
        public void Import(BinaryReader r) { r.ReadInt32(); }
        public void IntoOtherSave() { }
    }

    /// <summary>
    /// Builds the cloned model, item and recipe from the source station item, and fixes up their
    /// text and icons once data is added.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Stays -1 until OnPreAddData allocates an ID; it also stays -1 if allocation fails.
        /// </summary>
        internal static int ModelId = -1;

        public static void OnPreAddData()
        {
            // The proto sets are refreshed before any Select call, so lookups see their current
            // dataArray contents.
            LDB.items.OnAfterDeserialize();
            LDB.recipes.OnAfterDeserialize();
            LDB.models.OnAfterDeserialize();

            // 以原版物品 2103 为母本
            ItemProto src = LDB.items.Select(PluginConstants.ORIG_STATION_ID);
            // Each early return leaves nothing registered. The item and recipe are only built
            // after a model ID exists.
            if (src == null) { GPSPlugin.Log.LogError("[GPS] 找不到原版物品 " + PluginConstants.ORIG_STATION_ID); return; }

            // 母本物品的模型
            ModelProto srcModel = LDB.models.Select(src.ModelIndex);
            if (srcModel == null) { GPSPlugin.Log.LogError("[GPS] 找不到原版模型 " + src.ModelIndex); return; }

            ModelId = NextModelId();
            if (ModelId < 0) { GPSPlugin.Log.LogError("[GPS] 无法分配模型 ID"); return; }

            // The model goes first because the item refers to ModelId. The recipe only needs the
            // source item.
            RegisterModel(srcModel, ModelId);
            RegisterItem(src, ModelId);
            RegisterRecipe(src);

            GPSPlugin.Log.LogInfo("[GPS] 注册完成：模型=" + ModelId + " 物品=" + PluginConstants.ITEM_ID + " 配方=" + PluginConstants.RECIPE_ID);
        }

        public static void OnPostAddData()
        {
            LDB.items.OnAfterDeserialize();
            LDB.recipes.OnAfterDeserialize();
            LDB.models.OnAfterDeserialize();

            // Looked up by ID in the live arrays, because Preload takes the array position.
            PreloadItem(PluginConstants.ITEM_ID);
            PreloadRecipe(PluginConstants.RECIPE_ID);

            // 补全克隆物品/配方的名称、描述与图标
            FixupTextAndIcon();

            // These rebuild the static item and model index tables, so they cover the new item and
            // model IDs.
            ItemProto.InitConstructableItems();
            ItemProto.InitItemIds();
            ItemProto.InitItemIndices();
            ItemProto.InitProductionMask();
            ModelProto.InitMaxModelIndex();
            ModelProto.InitModelIndices();
            ModelProto.InitModelOrders();
            try
            {
                // UIBuildMenu.staticLoaded 是静态字段，复位后重新加载建造菜单
                FieldInfo f = typeof(UIBuildMenu).GetField("staticLoaded", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) f.SetValue(null, false);
                UIBuildMenu.StaticLoad();
            }
            catch (Exception) { }
            try
            {
                // The array is set to null first so that InitPrefabDescArray builds it anew with
                // the added model index.
                PlanetFactory.PrefabDescByModelIndex = null;
                PlanetFactory.InitPrefabDescArray();
            }
            catch (Exception) { }
            GPSPlugin.Log.LogInfo("[GPS] OnPostAddData 完成");
        }

        /// <summary>
        /// Copies a chosen subset of fields from the source model. The new model's Name is the
        /// numeric ID as text, and both SID fields are empty.
        /// </summary>
        private static void RegisterModel(ModelProto srcModel, int id)
        {
            ModelProto newModel = new ModelProto();
            newModel.ObjectType = srcModel.ObjectType;
            newModel.RuinType = srcModel.RuinType;
            newModel.RendererType = srcModel.RendererType;
            newModel.HpMax = srcModel.HpMax;
            newModel.PrefabPath = srcModel.PrefabPath;
            newModel.Order = srcModel.Order;
            newModel.ID = id;
            newModel.Name = id.ToString();
            newModel.SID = "";
            newModel.sid = "";
            newModel.meshBounds = srcModel.meshBounds;

            // 新建 PrefabDesc 并照搬原版参数，再对材质染色
            PrefabDesc psrc = srcModel.prefabDesc;
            // The main prefab comes from the source PrefabDesc, or else is loaded from PrefabPath.
            // The collider prefab comes from the PrefabDesc, or from PrefabPath plus "-cl", or is
            // null when PrefabPath is empty.
            GameObject mainPrefab = (psrc != null && psrc.prefab != null) ? psrc.prefab
                : Resources.Load<GameObject>(srcModel.PrefabPath);
            GameObject colPrefab = (psrc != null && psrc.colliderPrefab != null) ? psrc.colliderPrefab
                : (string.IsNullOrEmpty(srcModel.PrefabPath) ? null
                : Resources.Load<GameObject>(srcModel.PrefabPath + "-cl"));
            // Without a main prefab, no PrefabDesc can be built and the model is not queued.
            if (mainPrefab == null)
            {
                GPSPlugin.Log.LogError("[GPS] 模型 prefab 为空：PrefabPath=" + (srcModel.PrefabPath ?? "null"));
                return;
            }
            // A collider prefab is passed to the constructor only when one was found.
            PrefabDesc pd = (colPrefab == null) ? new PrefabDesc(id, mainPrefab) : new PrefabDesc(id, mainPrefab, colPrefab);
            if (psrc != null)
            {
                // 照搬原版碰撞/尺寸参数
                pd.hasBuildCollider = psrc.hasBuildCollider;
                // The collider and buildColliders arrays are assigned by reference, so the clone
                // shares them with the source model.
                pd.colliders = psrc.colliders;
                pd.buildCollider = psrc.buildCollider;
                pd.buildColliders = psrc.buildColliders;
                pd.colliderPrefab = psrc.colliderPrefab;
                pd.dragBuild = psrc.dragBuild;
                pd.dragBuildDist = psrc.dragBuildDist;
                pd.blueprintBoxSize = psrc.blueprintBoxSize;
                pd.roughHeight = psrc.roughHeight;
                pd.roughWidth = psrc.roughWidth;
                pd.roughRadius = psrc.roughRadius;
                pd.barHeight = psrc.barHeight;
                pd.barWidth = psrc.barWidth;
                pd.idleEnergyPerTick = psrc.idleEnergyPerTick;
                pd.workEnergyPerTick = psrc.workEnergyPerTick;
                pd.stationMaxDroneCount = psrc.stationMaxDroneCount;
                pd.stationMaxEnergyAcc = psrc.stationMaxEnergyAcc;
            }
            // Tinting runs on the new PrefabDesc's material arrays, after construction and before
            // the station flags are set.
            TintMaterials(pd, new Color(PluginConstants.TINT_R, PluginConstants.TINT_G, PluginConstants.TINT_B, 1f));
            // The clone is a station that holds one item kind, at most TOWER_MAX_ITEM_COUNT units,
            // with no ships. It is neither a collector nor a vein collector.
            pd.isStation = true;
            pd.isCollectStation = false;
            pd.isVeinCollector = false;
            pd.stationMaxItemCount = PluginConstants.TOWER_MAX_ITEM_COUNT;
            pd.stationMaxItemKinds = 1;
            pd.stationMaxShipCount = 0;
            pd.modelIndex = id;
            newModel.prefabDesc = pd;

            LDBTool.PreAddProto(newModel);
            GPSPlugin.Log.LogInfo("[GPS] 模型已注册：ID=" + id + " prefab=" + (mainPrefab != null ? "OK" : "null")
                + " collider=" + (colPrefab != null ? "OK" : "null") + " hasBuildCollider=" + pd.hasBuildCollider);
        }

        /// <summary>
        /// Each non-null material is replaced in d's arrays by a new Material copy before its
        /// _Color is set, so the material object that was there is not recolored. A failure
        /// part-way leaves the earlier entries tinted.
        /// </summary>
        private static void TintMaterials(PrefabDesc d, Color tint)
        {
            try
            {
                if (d.lodMaterials != null)
                    for (int i = 0; i < d.lodMaterials.Length; i++)
                    {
                        Material[] mats = d.lodMaterials[i];
                        if (mats == null) continue;
                        for (int j = 0; j < mats.Length; j++)
                        {
                            if (mats[j] == null) continue;
                            mats[j] = new Material(mats[j]);
                            mats[j].SetColor("_Color", tint);
                        }
                    }
                if (d.materials != null)
                    for (int i = 0; i < d.materials.Length; i++)
                    {
                        if (d.materials[i] == null) continue;
                        d.materials[i] = new Material(d.materials[i]);
                        d.materials[i].SetColor("_Color", tint);
                    }
            }
            catch (Exception ex) { GPSPlugin.Log.LogWarning("[GPS] 材质染色失败: " + ex.Message); }
        }

        /// <summary>
        /// Builds the item from constants plus a few fields taken from the source item. It is set
        /// as buildable and entity-backed, and is not tied to a tech unlock key.
        /// </summary>
        private static void RegisterItem(ItemProto src, int modelId)
        {
            ItemProto item = new ItemProto();
            item.ID = PluginConstants.ITEM_ID;
            item.Name = PluginConstants.ITEM_NAME;
            item.name = PluginConstants.ITEM_NAME;
            item.Description = PluginConstants.ITEM_DESC;
            item.description = PluginConstants.ITEM_DESC;
            item.Type = src.Type;
            item.StackSize = src.StackSize;
            // GridIndex 首位为分页索引
            item.GridIndex = (((GPSPlugin.TabIndex > 0) ? GPSPlugin.TabIndex : 1) * 1000) + 101;
            // 建造序号取母本所在建造组中的空闲槽位，避免与其他物品重复
            item.BuildIndex = FreeBuildIndex(src.BuildIndex);
            item.ModelIndex = modelId;
            item.ModelCount = 1;
            item.HpMax = src.HpMax;
            item.IsEntity = true;
            item.CanBuild = true;
            item.BuildMode = src.BuildMode;
            item.IconPath = src.IconPath;
            item.PreTechOverride = 0;
            item.UnlockKey = -1;
            item.Grade = 0;
            item.Upgrades = new int[0];
            // The item carries PrefabDesc.none; the tinted PrefabDesc is set on the model that
            // ModelIndex points to.
            item.prefabDesc = PrefabDesc.none;
            LDBTool.PreAddProto(item);
            GPSPlugin.Log.LogInfo("[GPS] 物品已注册：GridIndex=" + item.GridIndex + " BuildIndex=" + item.BuildIndex + " ModelIndex=" + modelId + " IconPath=" + item.IconPath);
        }

        /// <summary>
        /// Builds a handcraftable assembler recipe with the same GridIndex as the item. It attaches
        /// the recipe to the tech that unlocks the source station's recipe, if one is found.
        /// </summary>
        private static void RegisterRecipe(ItemProto src)
        {
            // 优先取「喷涂机」物品的 ID（按名称匹配）；找不到才回退 1144
            int sprayerId = ResolveSprayerId();

            RecipeProto recipe = new RecipeProto();
            recipe.ID = PluginConstants.RECIPE_ID;
            recipe.Name = PluginConstants.ITEM_NAME;
            recipe.name = PluginConstants.ITEM_NAME;
            recipe.Description = PluginConstants.ITEM_DESC;
            recipe.Type = ERecipeType.Assemble;
            recipe.Handcraft = true;
            recipe.Explicit = true;
            recipe.TimeSpend = PluginConstants.RECIPE_TIME;
            // Items and ItemCounts are parallel: one source station plus SPRAYERS_PER_RECIPE of
            // the resolved sprayer item make one new item.
            recipe.Items = new int[] { PluginConstants.ORIG_STATION_ID, sprayerId };
            recipe.ItemCounts = new int[] { 1, PluginConstants.SPRAYERS_PER_RECIPE };
            recipe.Results = new int[] { PluginConstants.ITEM_ID };
            recipe.ResultCounts = new int[] { 1 };
            // GridIndex 首位为分页索引
            recipe.GridIndex = (((GPSPlugin.TabIndex > 0) ? GPSPlugin.TabIndex : 1) * 1000) + 101;
            recipe.IconPath = src.IconPath;
            // 挂在母本物品配方所用的科技上，随该科技解锁
            RecipeProto srcRecipe = FindRecipeFor(PluginConstants.ORIG_STATION_ID);
            recipe.preTech = (srcRecipe != null) ? srcRecipe.preTech : null;
            // With no source recipe, preTech stays null and no tech lists this recipe. The Update
            // check and RecipeUnlockPatches still unlock it.
            if (recipe.preTech != null) AppendRecipeToTech(recipe.preTech);
            LDBTool.PreAddProto(recipe);
            GPSPlugin.Log.LogInfo("[GPS] 配方已注册：GridIndex=" + recipe.GridIndex + " 材料=" + PluginConstants.ORIG_STATION_ID + "x1 + " + sprayerId + "x" + PluginConstants.SPRAYERS_PER_RECIPE);
        }

        // 按首个产物 ID 找配方
        private static RecipeProto FindRecipeFor(int itemId)
        {
            RecipeProto[] arr = LDB.recipes.dataArray;
            for (int i = 0; i < arr.Length; i++)
            {
                RecipeProto r = arr[i];
                if (r == null || r.Results == null || r.Results.Length == 0) continue;
                if (r.Results[0] == itemId) return r;
            }
            return null;
        }

        // 把配方加入科技解锁列表（若已存在则不再添加）
        private static void AppendRecipeToTech(TechProto tech)
        {
            int[] ids = tech.UnlockRecipes;
            if (ids == null) { tech.UnlockRecipes = new int[] { PluginConstants.RECIPE_ID }; return; }
            for (int i = 0; i < ids.Length; i++) if (ids[i] == PluginConstants.RECIPE_ID) return;
            int[] newIds = new int[ids.Length + 1];
            Array.Copy(ids, newIds, ids.Length);
            newIds[ids.Length] = PluginConstants.RECIPE_ID;
            tech.UnlockRecipes = newIds;
            GPSPlugin.Log.LogInfo("[GPS] 已把配方加入科技 " + tech.ID + " 的解锁列表");
        }

        // 按名称找喷涂机 ID
        private static int ResolveSprayerId()
        {
            ItemProto[] arr = LDB.items.dataArray;
            for (int i = 0; i < arr.Length; i++)
            {
                ItemProto it = arr[i];
                if (it == null || it.name == null) continue;
                string n = it.name;
                if (n.IndexOf("喷涂机", StringComparison.Ordinal) >= 0 ||
                    n.IndexOf("Spray Coater", StringComparison.OrdinalIgnoreCase) >= 0)
                    return it.ID;
            }
            return PluginConstants.SPRAYER_ITEM_ID;
        }

        /// <summary>
        /// For example, 400 entries with a highest ID of 450 give total 464, and 451 is returned if
        /// Select finds it free. A highest ID of 470 gives 471, which is not below total, so the
        /// search scans down from 463. ID 0 is never returned, and -1 means IDs 1 to total-1 are
        /// all taken.
        /// </summary>
        private static int NextModelId()
        {
            ModelProto[] arr = LDB.models.dataArray;
            int total = arr.Length + 64;
            int max = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && arr[i].ID > max) max = arr[i].ID;
            }
            int cand = max + 1;
            if (cand < total && LDB.models.Select(cand) == null) return cand;
            for (int i = total - 1; i > 0; i--)
            {
                if (LDB.models.Select(i) == null) return i;
            }
            return -1;
        }

        // 在母本 BuildIndex 的百位组内挑一个没被占用的 BuildIndex
        private static int FreeBuildIndex(int origBuildIndex)
        {
            // Example: a source BuildIndex of 503 tries 501 through 512 (the build bar never shows
            // column zero) and takes the first one no other item uses; if all twelve are used it
            // returns 504.
            int group = origBuildIndex / 100;
            for (int off = 1; off <= 12; off++)
            {
                int cand = group * 100 + off;
                bool used = false;
                for (int i = 0; i < LDB.items.dataArray.Length; i++)
                {
                    ItemProto it = LDB.items.dataArray[i];
                    // The new item's own ID is excluded, so a second pass does not count the slot
                    // it already holds as used.
                    if (it != null && it.ID != PluginConstants.ITEM_ID && it.BuildIndex == cand) { used = true; break; }
                }
                if (!used) return cand;
            }
            return origBuildIndex + 1;
        }

        // 补全克隆物品/配方的名称与描述，并从母本物品复制面板字段与图标。
        internal static void FixupTextAndIcon()
        {
            ItemProto src = LDB.items.Select(PluginConstants.ORIG_STATION_ID);
            ItemProto item = LDB.items.Select(PluginConstants.ITEM_ID);
            if (item != null)
            {
                item.name = PluginConstants.ITEM_NAME;
                item.description = PluginConstants.ITEM_DESC;
                // 复用母本物品的数据字段与图标
                if (src != null)
                {
                    if (src.DescFields != null) item.DescFields = (int[])src.DescFields.Clone();
                    CopySprite(src, item);
                }
            }

            RecipeProto recipe = LDB.recipes.Select(PluginConstants.RECIPE_ID);
            if (recipe != null)
            {
                recipe.name = PluginConstants.ITEM_NAME;
                recipe.description = PluginConstants.ITEM_DESC;
                // 配方图标同样取自母本物品
                if (src != null) CopySprite(src, recipe);
            }
        }

        // 把 src 的 iconSprite 复制给 dst：优先可写属性，否则写 _iconSprite 字段
        private static void CopySprite(object src, object dst)
        {
            try
            {
                PropertyInfo srcProp = src.GetType().GetProperty("iconSprite");
                Sprite sprite = (srcProp != null) ? srcProp.GetValue(src, null) as Sprite : null;
                if (sprite == null) return;
                Type t = dst.GetType();
                PropertyInfo dstProp = t.GetProperty("iconSprite");
                if (dstProp != null && dstProp.CanWrite) { dstProp.SetValue(dst, sprite, null); return; }
                FieldInfo dstField = t.GetField("_iconSprite", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (dstField != null) dstField.SetValue(dst, sprite);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds the item by ID to get its array position for Preload. recipes and rawMats are set
        /// to null before the call. A missing item is logged.
        /// </summary>
        private static void PreloadItem(int itemId)
        {
            ItemProto[] arr = LDB.items.dataArray;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && arr[i].ID == itemId)
                {
                    try { arr[i].recipes = null; arr[i].rawMats = null; arr[i].Preload(i); }
                    catch (Exception ex) { GPSPlugin.Log.LogWarning("[GPS] 物品 Preload 失败: " + ex.Message); }
                    return;
                }
            }
            GPSPlugin.Log.LogWarning("[GPS] Preload 时找不到物品 " + itemId);
        }

        /// <summary>
        /// Same lookup as PreloadItem, but a missing recipe is skipped without a log entry.
        /// </summary>
        private static void PreloadRecipe(int recipeId)
        {
            RecipeProto[] arr = LDB.recipes.dataArray;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && arr[i].ID == recipeId)
                {
                    try { arr[i].Preload(i); }
                    catch (Exception ex) { GPSPlugin.Log.LogWarning("[GPS] 配方 Preload 失败: " + ex.Message); }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first of the given names that resolves to an instance field of t. Misses are
    /// cached as null too. For example, with "a" missing and "b" present, the first call caches a
    /// as null and returns b, and later calls skip a via the cache.
    /// </summary>
    internal static class FieldLookup
    {
        private static readonly Dictionary<string, FieldInfo> cache = new Dictionary<string, FieldInfo>();
        internal static FieldInfo Field(Type t, params string[] names)
        {
            foreach (string n in names)
            {
                string key = t.FullName + "." + n;
                if (cache.TryGetValue(key, out FieldInfo c)) { if (c != null) return c; continue; }
                FieldInfo fd = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cache[key] = fd;
                if (fd != null) return fd;
            }
            return null;
        }
    }

    // 物流塔窗口生命周期钩子：打开、刷新、关闭时通知 StationUI。
    public static class StationWindowPatches
    {
        /// <summary>
        /// Each flag lets its hook log only its first hit.
        /// </summary>
        private static bool diagOpen;
        private static bool diagRefresh;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "_OnOpen")]
        private static void OnOpen(UIStationWindow __instance)
        {
            if (!diagOpen) { diagOpen = true; GPSPlugin.Log.LogInfo("[GPS] 诊断：_OnOpen 命中"); }
            try { StationUI.OnOpen(__instance); }
            catch (Exception ex) { GPSPlugin.Log.LogWarning("[GPS] OnOpen 异常: " + ex.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "RefreshTrans")]
        private static void RefreshTrans(UIStationWindow __instance, StationComponent station)
        {
            // station may be null, and the diagnostic log handles that case.
            if (!diagRefresh) { diagRefresh = true; GPSPlugin.Log.LogInfo("[GPS] 诊断：RefreshTrans 命中，station=" + (station == null ? "null" : "entityId=" + station.entityId)); }
            try { StationUI.OnRefresh(__instance, station); }
            catch (Exception ex) { GPSPlugin.Log.LogWarning("[GPS] RefreshTrans 异常: " + ex.Message); }
        }

        [HarmonyPatch(typeof(UIStationWindow), "_OnClose")]
        [HarmonyPostfix]
        private static void OnClose()
        {
            // Unlike the other two hooks, this call has no try, so an exception from Clear reaches
            // the patched method.
            StationUI.Clear();
        }
    }

    public static class RecipeUnlockPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameHistoryData), "Init")]
        private static void Init(GameHistoryData __instance) { Unlock(__instance); }

        [HarmonyPatch(typeof(GameHistoryData), "SetForNewGame")]
        [HarmonyPostfix]
        private static void SetForNewGame(GameHistoryData __instance) { Unlock(__instance); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameHistoryData), "RecipeUnlocked")]
        private static void RecipeUnlocked(int recipeId, ref bool __result)
        {
            // Only turns a false result into true, and only for RECIPE_ID. Every other query keeps
            // the game's answer.
            if (!__result && recipeId == PluginConstants.RECIPE_ID) __result = true;
        }

        /// <summary>
        /// Runs after history Init and after new-game setup. It adds the recipe to the unlocked
        /// collection when that collection exists.
        /// </summary>
        private static void Unlock(GameHistoryData h)
        {
            if (h == null || h.recipeUnlocked == null) return;
            h.recipeUnlocked.Add(PluginConstants.RECIPE_ID);
        }
    }

    // 本塔的物品选取器只列出三种增产剂：Prefix 接管 UIItemPicker.RefreshIcons。
    public static class PickerRestrictPatches
    {
        private static bool loggedRestrict;
        private static bool loggedSkip;

        // 私有字段反射（RefreshIcons 需要直接写入图标索引/物品数组）
        private static readonly FieldInfo fIndex = typeof(UIItemPicker).GetField("indexArray", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo fProto = typeof(UIItemPicker).GetField("protoArray", BindingFlags.Instance | BindingFlags.NonPublic);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIItemPicker), "RefreshIcons")]
        private static bool RefreshIcons(UIItemPicker __instance)
        {
            // Returning true runs the original RefreshIcons; returning false replaces it.
            if (!ShouldRestrict(__instance)) return true;
            if (fIndex == null || fProto == null) return true;

            if (!loggedRestrict) { loggedRestrict = true; GPSPlugin.Log.LogInfo("[GPS] 物品选取器已限制为三种增产剂"); }

            // indexArray 与 protoArray 按槽位平行：清空后只填入三种增产剂
            uint[] indexArray = fIndex.GetValue(__instance) as uint[];
            ItemProto[] protoArray = fProto.GetValue(__instance) as ItemProto[];
            if (indexArray == null || protoArray == null) return true;

            // The whole of both arrays is cleared, then filled from slot 0. If the icon set is
            // missing, the picker is left empty because false is still returned.
            Array.Clear(indexArray, 0, indexArray.Length);
            Array.Clear(protoArray, 0, protoArray.Length);

            // 图标：用物品图标
            IconSet icon = GameMain.iconSet;
            if (icon == null || icon.itemIconIndex == null) return false;

            int[] allowed = new int[] { PluginConstants.PROLIF_MK1, PluginConstants.PROLIF_MK2, PluginConstants.PROLIF_MK3 };
            int slot = 0;
            // Slots stay packed. For example, if the MK2 item is not found, MK1 goes to slot 0 and
            // MK3 to slot 1. The loop stops at the shorter array's length.
            for (int i = 0; i < allowed.Length && slot < protoArray.Length && slot < indexArray.Length; i++)
            {
                ItemProto it = LDB.items.Select(allowed[i]);
                if (it == null) continue;
                // An item ID outside the icon index table gets icon index 0.
                indexArray[slot] = (it.ID >= 0 && it.ID < icon.itemIconIndex.Length) ? icon.itemIconIndex[it.ID] : 0;
                protoArray[slot] = it;
                slot++;
            }
            return false;
        }

        // 选取器的 onReturn 指向处理槽位选中物品的方法，据此判断是否来自本塔
        private static bool ShouldRestrict(UIItemPicker picker)
        {
            if (picker == null) return false;
            if (!loggedSkip)
            {
                loggedSkip = true;
                GPSPlugin.Log.LogInfo("[GPS] 诊断：RefreshIcons 命中，onReturn=" +
                    (picker.onReturn == null ? "null" : (picker.onReturn.Target == null ? "no-target" : picker.onReturn.Target.GetType().Name)));
            }
            if (StationUI.RestrictPicker) return true;
            try
            {
                Action<ItemProto> action = picker.onReturn;
                if (action != null)
                {
                    UIStationStorage us = action.Target as UIStationStorage;
                    if (us != null && us.station != null && StationUI.IsOurTower(us.station.entityId)) return true;
                }
            }
            catch (Exception) { }
            if (!loggedSkip)
            {
                loggedSkip = true;
                GPSPlugin.Log.LogInfo("[GPS] 物品选取器未命中限制条件（将显示全部物品）");
            }
            return false;
        }
    }

    // IconSet.Create 前缀：图集创建前把克隆项的文本/图标修正好。
    public static class IconSetPatches
    {
        /// <summary>
        /// A prefix on every IconSet.Create call, including the one Update makes, so the cloned
        /// item and recipe carry the source sprite when the atlas is built. The check result is
        /// logged and exceptions are dropped.
        /// </summary>
        [HarmonyPatch(typeof(IconSet), "Create")]
        [HarmonyPrefix]
        private static void Create()
        {
            try
            {
                Registry.FixupTextAndIcon();
                ItemProto item = LDB.items.Select(PluginConstants.ITEM_ID);
                RecipeProto recipe = LDB.recipes.Select(PluginConstants.RECIPE_ID);
                GPSPlugin.Log.LogInfo("[GPS] 图集创建前修正：item.icon=" + ((item != null && item.iconSprite != null) ? "OK" : "null") +
                    " recipe.icon=" + ((recipe != null && recipe.iconSprite != null) ? "OK" : "null") +
                    " name=" + (item == null ? "null" : item.name));
            }
            catch (Exception) { }
        }
    }
}
