/*
 * Looks up fields and methods by name through Harmony's AccessTools and remembers each result per
 * type, so the prefab code can read and write private members repeatedly without searching again.
 * Misses are cached as null too and throw MissingFieldException or MissingMethodException on every
 * use. HasField is the uncached check that does not throw. Get and Set use the object's runtime
 * type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RareKnightBELBENOR
{
    internal static class ReflectionCache
    {
        private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();

        public static FieldInfo Field(Type t, string name)
        {
            string key = t.FullName + "::" + name;
            FieldInfo f;
            if (!Fields.TryGetValue(key, out f))
            {
                f = AccessTools.Field(t, name);
                Fields[key] = f;
            }
            if (f == null) throw new MissingFieldException(t.FullName, name);
            return f;
        }

        public static bool HasField(Type t, string name) { return AccessTools.Field(t, name) != null; }

        public static T Get<T>(object o, string name) { return (T)Field(o.GetType(), name).GetValue(o); }

        public static void Set(object o, string name, object value) { Field(o.GetType(), name).SetValue(o, value); }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o.GetType();
            // Methods are also keyed by argument count, so overloads with different counts are
            // cached separately. The first declared method with a matching name and count wins,
            // and the lookup by name alone is only a fallback.
            string key = t.FullName + "::" + name + "/" + args.Length;
            MethodInfo m;
            if (!Methods.TryGetValue(key, out m))
            {
                foreach (MethodInfo candidate in AccessTools.GetDeclaredMethods(t))
                    if (candidate.Name == name && candidate.GetParameters().Length == args.Length) { m = candidate; break; }
                if (m == null) m = AccessTools.Method(t, name);
                Methods[key] = m;
            }
            if (m == null) throw new MissingMethodException(t.FullName, name);
            return m.Invoke(o, args);
        }
    }
}
