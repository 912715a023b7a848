// Stand-in for the LDBTool mod: queues protos handed to PreAddProto and adds them to LDB when the game's data is loaded.
using System;
using System.Collections.Generic;

namespace xiaoye97
{
    public static class LDBTool
    {
        public static Action PreAddDataAction;
        public static Action PostAddDataAction;
        private static readonly List<Proto> queue = new List<Proto>();

        public static void PreAddProto(Proto proto) { queue.Add(proto); }

        // host: the game calls this once its own data is loaded.
        public static void OnGameDataLoaded()
        {
            PreAddDataAction?.Invoke();
            foreach (Proto p in queue)
            {
                if (p is ModelProto m) LDB.models.Add(m);
                else if (p is ItemProto i) LDB.items.Add(i);
                else if (p is RecipeProto r) LDB.recipes.Add(r);
            }
            queue.Clear();
            PostAddDataAction?.Invoke();
        }
    }
}
