/*
 * Reads and writes instance fields by name through reflection, caching each lookup per type and
 * field name. Both accessors swallow all failures: Get returns the caller's default and Set does
 * nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ArcRaidersMod
{
    internal static class Refl
    {
        /// <summary>
        /// Null lookups are cached too, so a missing field is only searched for once; the
        /// dictionary is unsynchronized and assumes calls from one thread.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> cache = new Dictionary<string, FieldInfo>();

        private static FieldInfo Field(System.Type t, string name)
        {
            string k = t.FullName + "." + name;
            FieldInfo f;
            if (!cache.TryGetValue(k, out f))
            {
                f = AccessTools.Field(t, name);
                cache[k] = f;
            }
            return f;
        }

        internal static T Get<T>(object o, string name, T def)
        {
            try
            {
                if (o == null) return def;
                // Uses the runtime type of the object, not T, so fields declared on a subclass
                // resolve.
                FieldInfo f = Field(o.GetType(), name);
                if (f == null) return def;
                // A stored value that does not unbox to T throws, which the catch turns into the
                // default.
                return (T)f.GetValue(o);
            }
            catch (System.Exception) { return def; }
        }

        internal static void Set(object o, string name, object value)
        {
            try
            {
                if (o == null) return;
                FieldInfo f = Field(o.GetType(), name);
                if (f != null) f.SetValue(o, value);
            }
            catch (System.Exception) { }
        }
    }
}
