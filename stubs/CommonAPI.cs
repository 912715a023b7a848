// Stand-in for the CommonAPI mod: the submodule attribute and TabSystem's tab registry.
using System;
using System.Collections.Generic;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public CommonAPISubmoduleDependency(params string[] modules) { }
    }
}

namespace CommonAPI.Systems
{
    public class TabData
    {
        public string name;
        public TabData(string name, string iconPath) { this.name = name; }
    }

    public static class TabSystem
    {
        // The game has two tabs of its own, so the first one registered here gets 3.
        private const int FirstIndex = 3;
        private static readonly Dictionary<string, int> indices = new Dictionary<string, int>();
        private static readonly List<TabData> tabs = new List<TabData>();

        public static int RegisterTab(string id, TabData data)
        {
            if (indices.TryGetValue(id, out int index)) return index;
            index = FirstIndex + tabs.Count;
            indices[id] = index;
            tabs.Add(data);
            return index;
        }

        // host: the tab registered under this id, else null.
        public static TabData GetTab(string id)
        {
            return indices.TryGetValue(id, out int index) ? tabs[index - FirstIndex] : null;
        }
    }
}
