// Stand-in for Unity's AssetBundle (UnityEngine.AssetBundleModule). A real bundle is built by the
// Unity editor; this one reads a placeholder text bundle, one asset a line:
//   path type [Component ...] [field=value ...] [Component.field=value ...]
// A path "Parent/Child" is a child object of the prefab "Parent". A value is a number, true/false,
// x,y,z (a box: centre x,y,z then size x,y,z), a word, or a reference to another asset of the bundle
// by path (a component field takes that object's component; a|b makes an array). Objects are blank:
// no mesh, texture or sample data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file gives null here with no message. Unity also returns null, but it logs
            // an error.
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try { bundle.Read(File.ReadAllLines(path)); }
            catch (Exception e) { Debug.LogError($"Unable to read AssetBundle '{path}': {e.Message}"); return null; }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            _assets.TryGetValue(name, out var o) && o is T t ? t : null;

        private void Read(string[] lines)
        {
            var objects = new Dictionary<string, Object>(StringComparer.Ordinal);
            var assignments = new List<(Object target, string field, string value)>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string path = parts[0];
                Type type = FindType(parts[1]) ?? throw new InvalidDataException($"unknown type '{parts[1]}'");
                Object obj;
                if (type == typeof(GameObject))
                {
                    int slash = path.LastIndexOf('/');
                    var go = new GameObject(slash < 0 ? path : path.Substring(slash + 1)) { IsAsset = true };
                    if (slash >= 0) go.transform.SetParent(((GameObject)objects[path.Substring(0, slash)]).transform, false);
                    obj = go;
                }
                else
                {
                    obj = (Object)Activator.CreateInstance(type, true);
                    obj.name = path;
                }
                objects[path] = obj;
                foreach (string token in parts.Skip(2))
                {
                    int eq = token.IndexOf('=');
                    if (eq < 0)
                    {
                        var go = (GameObject)obj;
                        go.AddComponent(FindType(token) ?? throw new InvalidDataException($"unknown component '{token}'"));
                        continue;
                    }
                    assignments.Add((obj, token.Substring(0, eq), token.Substring(eq + 1)));
                }
                if (!path.Contains('/')) _assets[path] = obj;
            }
            foreach (var (target, field, value) in assignments)
            {
                object o = target;
                string member = field;
                int dot = field.IndexOf('.');
                if (dot >= 0 && target is GameObject go)
                {
                    string typeName = field.Substring(0, dot);
                    o = go.Components.FirstOrDefault(c => c.GetType().Name == typeName)
                        ?? throw new InvalidDataException($"'{go.name}' has no {typeName}");
                    member = field.Substring(dot + 1);
                }
                Assign(o, member, value, objects);
            }
        }

        private static void Assign(object target, string member, string value, Dictionary<string, Object> objects)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(member, flags | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, Parse(f.FieldType, value, objects)); return; }
                var p = t.GetProperty(member, flags | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, Parse(p.PropertyType, value, objects)); return; }
            }
            throw new InvalidDataException($"{target.GetType().Name} has no member '{member}'");
        }

        private static object Parse(Type type, string value, Dictionary<string, Object> objects)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return value;
            if (type == typeof(int)) return int.Parse(value, inv);
            if (type == typeof(float)) return float.Parse(value, inv);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(Vector3))
            {
                var n = value.Split(',').Select(s => float.Parse(s, inv)).ToArray();
                return new Vector3(n[0], n[1], n[2]);
            }
            if (type == typeof(Bounds))
            {
                var n = value.Split(',').Select(s => float.Parse(s, inv)).ToArray();
                return new Bounds(new Vector3(n[0], n[1], n[2]), new Vector3(n[3], n[4], n[5]));
            }
            if (type.IsArray)
            {
                var items = value.Split('|', StringSplitOptions.RemoveEmptyEntries);
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Parse(type.GetElementType(), items[i], objects), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (!objects.TryGetValue(value, out var o)) throw new InvalidDataException($"no asset '{value}'");
                if (type.IsInstanceOfType(o)) return o;
                if (o is GameObject g && typeof(Component).IsAssignableFrom(type)) return g.GetComponent(type);
                throw new InvalidDataException($"'{value}' is not a {type.Name}");
            }
            throw new InvalidDataException($"cannot read a {type.Name} from '{value}'");
        }

        private static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var match = types.FirstOrDefault(t => (t.Name == name || t.FullName == name) && typeof(Object).IsAssignableFrom(t));
                if (match != null) return match;
            }
            return null;
        }
    }
}
