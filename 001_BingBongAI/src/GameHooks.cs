using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace BingBongAI;

/// <summary>
/// Loads the patch classes one at a time, so a game update that renames one
/// method costs us that one feature and a list line in the log — not the
/// voice chat, the settings menu and everything else a [HarmonyPatch(typeof(Character))]
/// would have taken down with the type load.
/// </summary>
internal static class GameHooks
{
    /// <summary>
    /// Filled by Fail from both PatchAll and Start, and never cleared, so it lists every failure
    /// since the game started.
    /// </summary>
    private static readonly List<string> s_broken = new();

    /// <summary>What did not load, for the log line at the end of startup.</summary>
    public static IReadOnlyList<string> Broken => s_broken;

    public static void PatchAll(Harmony harmony)
    {
        int n = 0, brokenBefore = s_broken.Count;
        // Each patch class is its own unit: an error reading one class is counted and logged as
        // that class, and the loop goes on to the next.
        foreach (Type patch in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            HarmonyMethod declaring;
            List<MethodInfo> methods;
            try
            {
                if (!patch.IsDefined(typeof(HarmonyPatch), inherit: false)) continue;
                // A class-level [HarmonyPatch] gives the default target; a method's own attribute
                // overrides it field by field below.
                declaring = patch.GetCustomAttributes<HarmonyPatch>(false).FirstOrDefault()?.info;
                methods = AccessTools.GetDeclaredMethods(patch);
            }
            catch (Exception e) { n++; Fail(patch.Name, e); continue; }

            // One original can have several hooks: collect them and do the
            // actual patch once, so if it fails the log names the original once.
            var found = new Dictionary<string, Hook>();
            foreach (MethodInfo m in methods)
            {
                string what = patch.Name + "." + m.Name;
                try
                {
                    // A method counts as a hook by attribute or by the conventional name; anything
                    // else in the class is skipped and not counted.
                    bool pre = m.IsDefined(typeof(HarmonyPrefix), false) || m.Name == "Prefix";
                    bool post = m.IsDefined(typeof(HarmonyPostfix), false) || m.Name == "Postfix";
                    if (!pre && !post) continue;

                    var target = m.GetCustomAttributes<HarmonyPatch>(false).FirstOrDefault()?.info ?? declaring;
                    Type type = target?.declaringType ?? declaring?.declaringType;
                    string name = target?.methodName ?? declaring?.methodName;
                    if (type == null || name == null) throw new InvalidOperationException("no target method");
                    // From here on the key is the original's type and method name, so hooks from
                    // different methods on one original share a Hook entry.
                    what = type.Name + "." + name;

                    // Getters, setters and constructors are refused, because AccessTools.Method
                    // only finds ordinary methods.
                    if (target?.methodType is MethodType kind && kind != MethodType.Normal)
                        throw new NotSupportedException($"method type {target.methodType}");

                    MethodBase original = AccessTools.Method(type, name, target?.argumentTypes)
                        ?? throw new MissingMethodException(type.FullName, name);

                    if (!found.TryGetValue(what, out Hook hook)) found[what] = hook = new Hook(original);
                    if (pre) hook.Prefix = new HarmonyMethod(m);
                    if (post) hook.Postfix = new HarmonyMethod(m);
                }
                catch (Exception e)
                {
                    // A failed method still gets an entry under its key, so the failure is counted
                    // and logged once with the other hooks for that original.
                    if (!found.TryGetValue(what, out Hook hook)) found[what] = hook = new Hook(null);
                    // Only the first error is kept; a later failing hook on the same original does
                    // not replace it.
                    hook.Error ??= e;
                }
            }

            // The count is per original, not per hook method, so an original with both a prefix
            // and a postfix counts as one.
            foreach (var (what, hook) in found)
            {
                n++;
                // An original with any failed hook is not patched at all, so no prefix ever runs
                // without its postfix.
                if (hook.Error != null || hook.Original == null) { Fail(what, hook.Error ?? new MissingMethodException(what)); continue; }
                try
                {
                    harmony.Patch(hook.Original, prefix: hook.Prefix, postfix: hook.Postfix);
                }
                catch (Exception e)
                {
                    Fail(what, e);
                    // Harmony may have put in part of it; take our patches on it back out.
                    try { harmony.Unpatch(hook.Original, HarmonyPatchType.All, harmony.Id); } catch (Exception) { }
                }
            }
        }
        // The count covers only this pass, so only this pass's failures are taken off it; Broken
        // also holds earlier Start failures.
        Plugin.Log.LogInfo($"Game hooks: {n - (s_broken.Count - brokenBefore)} of {n} in place.");
    }

    /// <summary>Runs a startup step; what does not load is logged once.</summary>
    public static void Start(string what, Action start)
    {
        try { start(); }
        catch (Exception e) { Fail(what, e); }
    }

    private static void Fail(string what, Exception e)
    {
        s_broken.Add(what);
        Plugin.Log.LogWarning(
            $"Could not hook into {what} (has the game updated?): {e.GetType().Name}: {e.Message}. "
            + "The rest of the mod works without it.");
    }

    private sealed class Hook(MethodBase original)
    {
        public MethodBase Original { get; } = original;
        public HarmonyMethod Prefix { get; set; }
        public HarmonyMethod Postfix { get; set; }
        public Exception Error { get; set; }
    }
}
