/*
 * Reflection helpers that reach game members by name. Lookups are cached by type name plus member
 * name, and failed lookups are cached as empty or null too, so a missing member is searched for
 * once and warned about once. Passing a Type instead of an object makes Call, Get and Set act on
 * statics. Static combines FindType and Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Reflection helpers: cached lookup + logging on breaking game updates. Failures warn only once per member.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Keys look like "Namespace.Type.Method". An empty array is stored when nothing matches,
        /// so the search is not repeated.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo[]> MethodCache = new();
        private static readonly Dictionary<string, MemberInfo> MemberCache = new();
        /// <summary>
        /// Keys get suffixes such as "#invoke" or "#sig", so each kind of failure on the same
        /// member is warned about separately, once each.
        /// </summary>
        private static readonly HashSet<string> Warned = new();
        private static readonly Dictionary<string, Type> TypeCache = new();

        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic
                                                               | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// HashSet.Add returns false for a key already present, which silences repeats.
        /// </summary>
        private static void WarnOnce(string key, string msg)
        {
            if (Warned.Add(key)) Plugin.Log.LogWarning($"[Compat] {msg}");
        }

        /// <summary>Calls a method by name; picks the overload with the fewest parameters the args can fill.</summary>
        public static bool Call(object target, string name, params object[] args)
            => Call(target, name, out var _, args);

        /// <summary>
        /// With a Type as target, the instance is null, so only static methods can succeed. An
        /// instance method invoked with null throws and lands in the general catch below.
        /// </summary>
        public static bool Call(object target, string name, out object result, params object[] args)
        {
            result = null;
            if (target == null) return false;
            var type = target as Type ?? target.GetType();
            var inst = target is Type ? null : target;
            var cacheKey = type.FullName + "." + name;
            if (!MethodCache.TryGetValue(cacheKey, out var candidates))
            {
                // Sorting by parameter count means the first overload whose parameters all accept
                // the arguments is the one that gets called.
                candidates = type.GetMethods(Flags).Where(m => m.Name == name)
                    .OrderBy(m => m.GetParameters().Length).ToArray();
                MethodCache[cacheKey] = candidates;
                if (candidates.Length == 0)
                    WarnOnce(cacheKey, $"method {cacheKey} not found in this game version");
            }

            foreach (var m in candidates)
            {
                var ps = m.GetParameters();
                // Overloads with fewer parameters than arguments are skipped. Trailing parameters
                // beyond the arguments take their declared default, or else zero or null.
                if (ps.Length < args.Length) continue;
                var callArgs = new object[ps.Length];
                var ok = true;
                for (var i = 0; i < ps.Length && ok; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (i < args.Length)
                    {
                        var a = args[i];
                        // A null argument becomes the type's zero value for value-type parameters,
                        // for example false for a bool.
                        if (a == null)
                            callArgs[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                        else if (pt.IsInstanceOfType(a))
                            callArgs[i] = a;
                        else
                        {
                            // For example, int 3 passed to a float parameter becomes 3f. A failed
                            // conversion marks this overload unfit, and the loop moves to the next
                            // one.
                            try { callArgs[i] = Convert.ChangeType(a, pt); }
                            catch { ok = false; }
                        }
                    }
                    else if (ps[i].HasDefaultValue)
                        callArgs[i] = ps[i].DefaultValue;
                    else
                        callArgs[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
                if (!ok) continue;
                try
                {
                    result = m.Invoke(m.IsStatic ? null : inst, callArgs);
                    return true;
                }
                catch (TargetInvocationException tex)
                {
                    // An exception thrown inside the called method does not lead to trying another
                    // overload. The call reports false.
                    WarnOnce(cacheKey + "#invoke", $"{cacheKey} threw: {tex.InnerException?.Message}");
                    return false;
                }
                catch (Exception ex)
                {
                    WarnOnce(cacheKey + "#invoke2", $"{cacheKey} call failed: {ex.Message}");
                    return false;
                }
            }
            // Reached only when methods with this name exist but none fit the arguments. The
            // no-method case was already warned about at lookup.
            if (candidates.Length > 0)
                WarnOnce(cacheKey + "#sig",
                    $"{cacheKey}: no overload fits ({string.Join(" | ", candidates.Select(Sig))})");
            return false;
        }

        /// <summary>
        /// Produces text such as "Foo(Int32, String)" for the warning.
        /// </summary>
        private static string Sig(MethodInfo m)
            => m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name)) + ")";

        private static MemberInfo FindMember(Type type, string name)
        {
            var key = type.FullName + ":" + name;
            if (MemberCache.TryGetValue(key, out var cached)) return cached;
            // Fields are tried before properties, so a field wins when both share the name. A null
            // result is cached as well.
            MemberInfo m = type.GetField(name, Flags);
            m ??= type.GetProperty(name, Flags);
            MemberCache[key] = m;
            if (m == null)
                WarnOnce(key, $"member {type.FullName}.{name} not found in this game version");
            return m;
        }

        /// <summary>Read property/field; <paramref name="fallback" /> if it doesn't exist.</summary>
        public static T Get<T>(object target, string name, T fallback = default)
        {
            if (target == null) return fallback;
            var type = target as Type ?? target.GetType();
            var inst = target is Type ? null : target;
            var m = FindMember(type, name);
            try
            {
                // A missing member gives null here, so the method returns fallback.
                var val = m switch
                {
                    FieldInfo f => f.GetValue(inst),
                    PropertyInfo p => p.GetValue(inst),
                    _ => null
                };
                if (val is T t) return t;
                // Lets a primitive member be read as another primitive type, such as an int field
                // read as float. A failed conversion is swallowed and fallback returned.
                if (val != null && typeof(T).IsPrimitive) return (T)Convert.ChangeType(val, typeof(T));
            }
            catch { }
            return fallback;
        }

        /// <summary>Sets property/field; false if it doesn't exist or fails.</summary>
        public static bool Set(object target, string name, object value)
        {
            // A missing member or a read-only property falls through the switch and returns false
            // without a further warning.
            if (target == null) return false;
            var type = target as Type ?? target.GetType();
            var inst = target is Type ? null : target;
            var m = FindMember(type, name);
            try
            {
                switch (m)
                {
                    case FieldInfo f:
                        // A value the field can already hold is set as it is. Any other is
                        // converted; a failed conversion is caught and logged below, and the call
                        // returns false.
                        f.SetValue(inst, f.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, f.FieldType));
                        return true;
                    case PropertyInfo p when p.CanWrite:
                        p.SetValue(inst, p.PropertyType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, p.PropertyType));
                        return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure while setting is logged once per type and member.
                WarnOnce(type.FullName + ":" + name + "#set", $"set {name} failed: {ex.Message}");
            }
            return false;
        }

        /// <summary>Static property/field, e.g. Static("ChatManager","instance"). Returns null if the type or member doesn't exist.</summary>
        public static object Static(string typeName, string member)
        {
            var t = FindType(typeName);
            return t == null ? null : Get<object>(t, member);
        }

        /// <summary>
        /// Assembly.GetType needs the namespace-qualified name. Only assemblies named
        /// Assembly-CSharp are searched, and a null result is cached as well.
        /// </summary>
        public static Type FindType(string name)
        {
            if (TypeCache.TryGetValue(name, out var cached)) return cached;
            // Search the loaded Assembly-CSharp assemblies
            var t = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == "Assembly-CSharp")
                .Select(a => a.GetType(name, false))
                .FirstOrDefault(x => x != null);
            TypeCache[name] = t;
            if (t == null)
                WarnOnce("type:" + name, $"type {name} not found in this game version");
            return t;
        }
    }
}
