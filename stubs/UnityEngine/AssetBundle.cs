// Stand-in for UnityEngine's AssetBundle: reads the plain-text placeholder bundle that ships with the plug-in; not Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // The form (see the comments at the top of src/AssetBundles/obrenoassetbundle):
    //   '#' lines are comments; the first other line is "standin-assetbundle 1".
    //   texture NAME W H | material NAME shader S [texture T] [color r g b a] | prefab NAME
    //   Under a prefab, a line indented 2*d spaces applies to the object at depth d-1 (the prefab is depth 0):
    //   object NAME pos x y z   (a child; deeper lines go under it)
    //   animator controller C avatar A | layer WEIGHT NAME... | state NAME LENGTH [NEXT]
    //   skinned mesh M material MAT center x y z size x y z
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("AssetBundle: no file at '" + path + "'."); return null; }
            try { return Read(File.ReadAllLines(path), Path.GetFileName(path)); }
            catch (Exception e) { Debug.LogError("AssetBundle: '" + path + "' is not in the placeholder form: " + e.Message); return null; }
        }

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        static AssetBundle Read(string[] lines, string bundleName)
        {
            var bundle = new AssetBundle { name = bundleName };
            var named = new Dictionary<string, Object>();
            T Get<T>(string n) where T : Object => named.TryGetValue(n, out var o) && o is T t ? t : throw new FormatException("unknown " + typeof(T).Name + " '" + n + "'");
            // Meshes, controllers and avatars are made on first mention and shared by name.
            T Shared<T>(string n) where T : Object, new()
            {
                string key = typeof(T).Name + ":" + n;
                if (!named.TryGetValue(key, out var o)) named[key] = o = new T { name = n };
                return (T)o;
            }
            var path = new List<GameObject>();
            Animator animator = null;
            int layer = -1;
            bool header = false;
            for (int ln = 0; ln < lines.Length; ln++)
            {
                string body = lines[ln].Trim();
                if (body.Length == 0 || body[0] == '#') continue;
                if (!header) { if (body != "standin-assetbundle 1") throw new FormatException("missing the 'standin-assetbundle 1' line"); header = true; continue; }
                int depth = (lines[ln].Length - lines[ln].TrimStart().Length) / 2;
                string[] t = body.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (depth > path.Count || (depth > 0 && t[0] == "prefab")) throw new FormatException("line " + (ln + 1) + ": bad indent");
                GameObject on = depth > 0 ? path[depth - 1] : null;
                if (depth > 0 && t[0] != "object") path.RemoveRange(depth, path.Count - depth);
                switch (t[0])
                {
                    case "texture":
                        named[t[1]] = new Texture2D(Int(t[2]), Int(t[3])) { name = t[1] };
                        bundle.assets.Add(named[t[1]]);
                        break;
                    case "material":
                        var mat = new Material(Shader.Find(Word(t, "shader") ?? "Standard")) { name = t[1] };
                        if (Word(t, "texture") != null) mat.mainTexture = Get<Texture>(Word(t, "texture"));
                        int c = Array.IndexOf(t, "color");
                        if (c > 0) mat.color = new Color(F(t[c + 1]), F(t[c + 2]), F(t[c + 3]), F(t[c + 4]));
                        named[t[1]] = mat;
                        bundle.assets.Add(mat);
                        break;
                    case "prefab":
                        path.Clear();
                        path.Add(StandIn.World.NewPrefab(body.Substring(7).Trim()));
                        bundle.assets.Add(path[0]);
                        break;
                    case "object":
                        var go = new GameObject(t[1]);
                        go.transform.SetParent(on.transform, false);
                        go.transform.localPosition = Vec(t, "pos");
                        path.RemoveRange(depth, path.Count - depth);
                        path.Add(go);
                        break;
                    case "animator":
                        animator = on.AddComponent<Animator>();
                        animator.runtimeAnimatorController = Shared<RuntimeAnimatorController>(Word(t, "controller"));
                        animator.avatar = Shared<Avatar>(Word(t, "avatar"));
                        break;
                    case "layer":
                        string[] parts = body.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                        layer = animator.AddLayer(parts[2], F(parts[1]));
                        break;
                    case "state":
                        animator.AddState(layer, t[1], F(t[2]), t.Length > 3 ? t[3] : null);
                        break;
                    case "skinned":
                        var r = on.AddComponent<SkinnedMeshRenderer>();
                        r.sharedMesh = Shared<Mesh>(Word(t, "mesh"));
                        r.sharedMaterial = Get<Material>(Word(t, "material"));
                        r.localBounds = new Bounds(Vec(t, "center"), Vec(t, "size"));
                        break;
                    default: throw new FormatException("line " + (ln + 1) + ": unknown '" + t[0] + "'");
                }
            }
            if (!header) throw new FormatException("empty file");
            return bundle;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static string Word(string[] t, string key) { int i = Array.IndexOf(t, key); return i > 0 && i + 1 < t.Length ? t[i + 1] : null; }
        static Vector3 Vec(string[] t, string key) { int i = Array.IndexOf(t, key); return i > 0 ? new Vector3(F(t[i + 1]), F(t[i + 2]), F(t[i + 3])) : Vector3.zero; }
    }
}
