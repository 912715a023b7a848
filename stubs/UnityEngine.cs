// Stand-in for UnityEngine (the engine, a host): just the objects that src/ touches, with no rendering.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }

    public class GameObject : Object
    {
        public bool activeInHierarchy { get; private set; } = true;
        // What the prefab's renderers hold; PrefabDesc reads it as the engine would from the renderers.
        public Material[] sharedMaterials = new Material[0];

        public void SetActive(bool value) { activeInHierarchy = value; }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; } = new GameObject();
    }

    public static class Resources
    {
        // No asset bundles stand here: every path is missing, as the engine answers for an unknown path.
        public static T Load<T>(string path) where T : Object { return null; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material() { }
        public Material(Material source) { colors = new Dictionary<string, Color>(source.colors); }

        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { colors.TryGetValue(name, out Color c); return c; }
    }

    public class Sprite : Object { }

    public struct Bounds { }
}
