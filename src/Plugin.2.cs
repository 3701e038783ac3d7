/*
 * Lets the player mecha's ground and space combat modules hold more than eight fleets, using
 * Harmony patches installed when the plugin loads. Before any module's Setup, its fleet and
 * fleet-position arrays are cut to 8 entries. After Setup or Import on a mecha module, they are
 * grown to 48, and the new slots are filled from slot 0. A prefix on the module tick keeps
 * fleetCount within the array length. Every 60th frame, fleetCount is set from a tech level. UI
 * patches add page buttons and fleet-panel entries to match, and a matching assembly's droplet
 * pool is grown when it loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VoidFleetCap
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "mirovik.VoidFleetCap";
        public const string NAME = "VoidFleetCap";
        public const string VERSION = "1.3.5";
        internal static ManualLogSource Log;
        /// <summary>
        /// Upper bound for every fleet array and fleet count; with four squads per page, Pages(48)
        /// gives (47/4)+1 = 12 pages, which equals PageExpand.Need.
        /// </summary>
        internal const int Slots = 48;
        /// <summary>
        /// Frame counter used by Update so the periodic work runs once every 60 calls.
        /// </summary>
        int tick;

        void Awake()
        {
            // Logger is published statically so the static helper classes can write to the same
            // log.
            Log = Logger;
            try { Install(); }
            catch (Exception e) { Log.LogError("install failed: " + e); }
        }

        void Install()
        {
            Harmony h = new Harmony(GUID);
            Type t = typeof(CombatModuleComponent);
            HarmonyMethod prep = new HarmonyMethod(typeof(Patches).GetMethod("Prep"));
            HarmonyMethod finish = new HarmonyMethod(typeof(Patches).GetMethod("Finish"));
            HarmonyMethod clamp = new HarmonyMethod(typeof(Patches).GetMethod("Clamp"));
            // The GameTick prefix lowers fleetCount to the array length before the original tick
            // runs.
            TryPatch("GameTick/clamp", () => h.Patch(t.GetMethod("GameTick", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly), prefix: clamp));
            // Import may load arrays of the stock size, so Finish grows them back to Slots
            // afterwards.
            TryPatch("Import", () => h.Patch(t.GetMethod("Import", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly), postfix: finish));
            // Each replenish method is patched only if it exists. Any failure here produces only a
            // warning, and the later patches still run.
            try
            {
                MethodInfo ar = t.GetMethod("AutoReplenishAllFleets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Before fleets are refilled, the arrays are grown and fleetCount is clamped so
                // the original loop does not index past the end.
                if (ar != null) h.Patch(ar, prefix: new HarmonyMethod(typeof(Patches).GetMethod("ReplenishPrep")));
                MethodInfo rf = t.GetMethod("ReplenishFleet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (rf != null) h.Patch(rf, prefix: new HarmonyMethod(typeof(Patches).GetMethod("ReplenishIndex")));
            }
            catch (Exception e) { Log.LogWarning("replenish patch: " + e.Message); }
            // Every overload named Setup declared on the module gets the same pair: a prefix that
            // shrinks to 8 entries and a postfix that grows to Slots.
            foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (mi.Name != "Setup") continue;
                MethodInfo mm = mi;
                ParameterInfo[] pp = mi.GetParameters();
                // The first parameter's type name tells overloads apart in the log, with "?" for a
                // parameterless overload.
                string pt = pp.Length > 0 ? pp[0].ParameterType.Name : "?";
                TryPatch("Setup(" + pt + ")", () => h.Patch(mm, prefix: prep, postfix: finish));
            }
            TryPatch("UIMechaWindow._OnCreate/pageButtons", () =>
            {
                MethodInfo oc = AccessTools.Method(typeof(UIMechaWindow), "_OnCreate");
                h.Patch(oc, postfix: new HarmonyMethod(typeof(Patches).GetMethod("PageButtons")));
            });
            TryPatch("TechProto.GetHashNeeded", () =>
            {
                MethodInfo gh = AccessTools.Method(typeof(TechProto), "GetHashNeeded");
                h.Patch(gh, prefix: new HarmonyMethod(typeof(Patches).GetMethod("HashNeeded")));
            });
            TryPatch("UIZS_FleetPanel.RefreshCompletely/entries", () =>
            {
                MethodInfo rc = AccessTools.Method(typeof(UIZS_FleetPanel), "RefreshCompletely");
                h.Patch(rc, prefix: new HarmonyMethod(typeof(Patches).GetMethod("ZSFleetEntries")));
            });
            Log.LogInfo(VERSION + " installed, slots=" + Slots + " fleetTechMax=23 droneRateMax=20 droneDurabilityMax=30");
            // Assemblies loaded later are caught by this handler, and those already loaded are
            // caught by the loop below. Attach's patched flag keeps the droplet patch to a single
            // application.
            AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
            {
                try { TcfvDroplets.Attach(e.LoadedAssembly, h); } catch (Exception) { }
            };
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { TcfvDroplets.Attach(a, h); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs one patch action and logs success or the exception message under the label, so one
        /// failed patch doesn't stop the ones after it.
        /// </summary>
        static void TryPatch(string label, Action a)
        {
            try { a(); Log.LogInfo("  patched " + label); }
            catch (Exception e) { Log.LogError("  patch " + label + " failed: " + e.Message); }
        }

        void Update()
        {
            // Example: calls 60, 120 and 180 pass this check, and the 59 calls between each pair
            // return at once.
            if (++tick % 60 != 0) return;
            // Tech and fleet updates are wrapped separately, so an exception in one still lets the
            // other run.
            try { TechCap.Apply(); } catch (Exception e) { Log.LogWarning("tech: " + e.Message); }
            try { FleetSync.Apply(); } catch (Exception e) { Log.LogWarning("sync: " + e.Message); }
        }
    }

    internal static class Patches
    {
        /// <summary>
        /// Runs before Setup, so the original sees arrays of the stock length of 8.
        /// </summary>
        public static void Prep(CombatModuleComponent __instance) { Cap.Shrink(__instance, FleetSync.VanillaFleets); }
        public static void Finish(CombatModuleComponent __instance) { Cap.Expand(__instance); }
        public static void Clamp(CombatModuleComponent __instance) { Cap.Clamp(__instance); }
        public static void DropletGuard() { TcfvDroplets.Ensure(); }
        public static void PageButtons(object __instance) { PageExpand.Run(__instance); }
        public static void ZSFleetEntries(UIZS_FleetPanel __instance) { ZSPanel.Fill(__instance); }

        public static void ReplenishPrep(CombatModuleComponent __instance)
        {
            // Exceptions are swallowed so a failure here never blocks the replenish call itself.
            try { Cap.Expand(__instance); Cap.Clamp(__instance); } catch (Exception) { }
        }

        // 补战机时跳过超出 moduleFleets 长度的编队索引。
        public static bool ReplenishIndex(CombatModuleComponent __instance, int fleetIndex)
        {
            try
            {
                // Returning true lets the original run when the field cannot be read or is not an
                // array, so skipping happens only for a known out-of-range index.
                object a = AccessTools.Field(typeof(CombatModuleComponent), "moduleFleets").GetValue(__instance);
                Array aa = a as Array;
                if (aa == null) return true;
                return fleetIndex >= 0 && fleetIndex < aa.Length;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Harmony prefix: returning false replaces the original cost with __result, while
        /// returning true falls back to the game's own computation for techs missing from the
        /// TechCap tables.
        /// </summary>
        public static bool HashNeeded(TechProto __instance, int levelRequest, ref long __result)
        {
            try
            {
                if (__instance == null) return true;
                long hash;
                if (!TechCap.BaseHash.TryGetValue(__instance.ID, out hash)) return true;
                int first;
                if (!TechCap.BaseLevel.TryGetValue(__instance.ID, out first)) return true;
                int jlv = __instance.MaxLevel;
                int lvl = levelRequest;
                // The requested level is clamped into [first, MaxLevel], with the lower bound
                // applied last. Any request at or below the base level returns the stored base
                // hash unchanged.
                if (lvl > jlv) lvl = jlv;
                if (lvl < first) lvl = first;
                if (lvl <= first) { __result = hash; return false; }
                int per;
                if (TechCap.Points.TryGetValue(__instance.ID, out per) && per > 0)
                {
                    // Cubic curve when a points value exists. Example: lvl 20 with per 3600 gives
                    // sec = 1,000,000, so t = 1,000,000 × 3600 / 3600 = 1,000,000, raised to hash
                    // if smaller.
                    double sec = 1000000.0 * System.Math.Pow(lvl / 20.0, 3.0);
                    long t = (long)System.Math.Round(sec * 3600.0 / per);
                    if (t < hash) t = hash;
                    __result = t; return false;
                }
                // Otherwise the cost grows with the square of the level ratio. Example: hash 1000,
                // first 2, lvl 6 gives ratio 3, so the result is 9000.
                double f = (double)lvl / first;
                __result = (long)System.Math.Round((double)hash * f * f);
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    internal static class Cap
    {
        /// <summary>
        /// Reflection handles are cached on first use. ff doubles as the "already looked up"
        /// marker, so a failed lookup is retried on each later call.
        /// </summary>
        static FieldInfo ff, fp, fCount, fProto, fIsSpace;
        static MethodInfo mCreate, mSet2, mSet3;
        static Type mSet3Type;
        static FieldInfo fGround, fSmall, fLarge;
        static bool logged;

        internal static int Slots { get { return Plugin.Slots; } }

        static void Fields()
        {
            if (ff != null) return;
            ff = typeof(CombatModuleComponent).GetField("moduleFleets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fp = typeof(CombatModuleComponent).GetField("moduleFleetPoses", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fCount = typeof(CombatModuleComponent).GetField("fleetCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fIsSpace = typeof(CombatModuleComponent).GetField("isSpace", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ff == null) return;
            Type eleT = ff.FieldType.GetElementType();
            fProto = eleT.GetField("protoId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Create(int) and the SetItemId overloads are found on the array's element type, with
            // the overload picked by parameter count. The third parameter's type is kept so Size
            // can convert to it.
            mCreate = eleT.GetMethod("Create", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(int) }, null);
            foreach (MethodInfo m in eleT.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "SetItemId") continue;
                ParameterInfo[] pp = m.GetParameters();
                if (pp.Length == 2) mSet2 = m;
                else if (pp.Length == 3) { mSet3 = m; mSet3Type = pp[2].ParameterType; }
            }
            fGround = typeof(ItemProto).GetField("kFighterGroundIds", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            fSmall = typeof(ItemProto).GetField("kFighterSpaceSmallIds", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            fLarge = typeof(ItemProto).GetField("kFighterSpaceLargeIds", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        // 只给玩家机甲的地面/太空战斗模块扩容。
        internal static bool IsMecha(CombatModuleComponent c)
        {
            try
            {
                // A module matches only by reference to the main player's mecha modules. Null
                // values or any exception count as not a mecha.
                if (c == null || GameMain.mainPlayer == null) return false;
                Mecha m = GameMain.mainPlayer.mecha;
                if (m == null) return false;
                return ReferenceEquals(c, m.groundCombatModule) || ReferenceEquals(c, m.spaceCombatModule);
            }
            catch (Exception) { return false; }
        }

        internal static void Shrink(CombatModuleComponent c, int len)
        {
            // Shrink has no mecha check, so every module passing through Setup has both arrays cut
            // to len.
            try { Fields(); if (c == null || ff == null) return; ResizeTo(ff, c, len); ResizeTo(fp, c, len); }
            catch (Exception e) { Plugin.Log.LogWarning("shrink: " + e.Message); }
        }

        internal static void Expand(CombatModuleComponent c)
        {
            try
            {
                Fields();
                if (c == null || ff == null || fp == null) return;
                // Only the player's own modules are grown; other modules keep whatever length
                // Setup gave them.
                if (!IsMecha(c)) return;
                ResizeTo(ff, c, Slots);
                ResizeTo(fp, c, Slots);
                // The new slots are filled only after both arrays reach Slots entries.
                FillFleets(c); FillPoses(c);
            }
            catch (Exception e) { Plugin.Log.LogWarning("expand: " + e.Message); }
        }

        static void FillFleets(CombatModuleComponent c)
        {
            Array arr = ff.GetValue(c) as Array;
            if (arr == null || fProto == null) return;
            // Slot 0 is the template: without a non-zero protoId there, no slots are filled.
            object has = arr.GetValue(0);
            if (has == null) return;
            int protoId = (int)fProto.GetValue(has);
            if (protoId == 0) return;
            bool space = fIsSpace != null && (bool)fIsSpace.GetValue(c);
            int ground = IdOf(fGround), small = IdOf(fSmall), large = IdOf(fLarge);
            int made = 0;
            // Only slots from index 1 whose protoId is 0 are filled, so configured fleets are
            // never overwritten. A slot where Make returns null is left unchanged.
            for (int i = 1; i < arr.Length; i++)
            {
                object o = arr.GetValue(i);
                if (o == null || (int)fProto.GetValue(o) != 0) continue;
                object f = Make(protoId, space, ground, small, large);
                if (f == null) continue;
                arr.SetValue(f, i);
                made++;
            }
            // The slot summary is logged once per session, not on every Expand.
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo("slots ready: len=" + arr.Length + " made=" + made);
            }
        }

        static object Make(int protoId, bool space, int ground, int small, int large)
        {
            if (mCreate == null) return null;
            // The object is created before any setter is tried, so a failed SetItemId still
            // returns the fleet with no items set.
            object f = mCreate.Invoke(null, new object[] { protoId });
            try
            {
                if (space)
                {
                    // Space fleets get the first small fighter id, then the first large one with
                    // size 1. The two-argument setter is only a fallback for the small id.
                    if (mSet3 != null && small > 0) mSet3.Invoke(f, new object[] { -1, small, Size(0) });
                    else if (mSet2 != null && small > 0) mSet2.Invoke(f, new object[] { -1, small });
                    if (mSet3 != null && large > 0) mSet3.Invoke(f, new object[] { -1, large, Size(1) });
                }
                else if (ground > 0)
                {
                    // Ground fleets prefer the two-argument setter. An id of 0 from IdOf means no
                    // setter is called at all.
                    if (mSet2 != null) mSet2.Invoke(f, new object[] { -1, ground });
                    else if (mSet3 != null) mSet3.Invoke(f, new object[] { -1, ground, Size(0) });
                }
            }
            catch (Exception) { }
            return f;
        }

        static object Size(int v)
        {
            // Converts the size to the enum type of SetItemId's third parameter, and passes the
            // plain int when that type is unknown or the conversion fails.
            if (mSet3Type == null) return v;
            try { return Enum.ToObject(mSet3Type, v); }
            catch (Exception) { return v; }
        }

        /// <summary>
        /// Returns the first id in a static int array on ItemProto, or 0 when the field is missing,
        /// null, empty or unreadable.
        /// </summary>
        static int IdOf(FieldInfo f)
        {
            try
            {
                if (f == null) return 0;
                int[] a = f.GetValue(null) as int[];
                if (a == null || a.Length == 0) return 0;
                return a[0];
            }
            catch (Exception) { return 0; }
        }

        static void FillPoses(CombatModuleComponent c)
        {
            Array p = fp.GetValue(c) as Array;
            if (p == null || p.Length <= FleetSync.VanillaFleets) return;
            // Positions for the extra fleets repeat the first eight in a cycle. Example: index 13
            // copies 13 % 8 = 5, and index 16 copies 0.
            for (int i = FleetSync.VanillaFleets; i < p.Length; i++)
            {
                object o = p.GetValue(i % FleetSync.VanillaFleets);
                if (o != null) p.SetValue(o, i);
            }
        }

        internal static void Clamp(CombatModuleComponent c)
        {
            try
            {
                Fields();
                if (c == null || ff == null || fCount == null) return;
                Array arr = ff.GetValue(c) as Array;
                if (arr == null) return;
                int cur = (int)fCount.GetValue(c);
                // Example: after Shrink to 8 entries with fleetCount 12, fleetCount drops to 8. A
                // count already within the length is left alone.
                if (cur > arr.Length) fCount.SetValue(c, arr.Length);
            }
            catch (Exception) { }
        }

        static void ResizeTo(FieldInfo f, object o, int len)
        {
            Array old = f.GetValue(o) as Array;
            // A null array or one already of length len is left as is, so repeated Expand calls
            // cost only a field read.
            if (old == null || old.Length == len) return;
            Type et = old.GetType().GetElementType();
            int keep = Math.Min(old.Length, len);
            Array arr = Array.CreateInstance(et, len);
            // Keeps the first min(old, len) entries. Example: growing 8 to 48 copies 8, and the
            // other 40 keep the element type's default; shrinking 48 to 8 drops 40.
            Array.Copy(old, arr, keep);
            f.SetValue(o, arr);
        }
    }

    // DSP_Battle 的 Droplets：扩大 dropletPool，并在其 GameData_GameTick 前补池。
    internal static class TcfvDroplets
    {
        static bool patched;
        static Type type;
        static FieldInfo fPool, fLen, fList;

        internal static void Attach(Assembly asm, Harmony h)
        {
            // Once a patch has succeeded, further assemblies are ignored. Before that, only an
            // assembly with the exact name checked below is used.
            if (patched || asm == null) return;
            string n;
            try { n = asm.GetName().Name; } catch (Exception) { return; }
            if (n != "DSP_Battle") return;
            Type t = asm.GetType("DSP_Battle.Droplets");
            if (t == null) return;
            type = t;
            fPool = t.GetField("dropletPool", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            fLen = t.GetField("dropletArrayLength", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            fList = t.GetField("warpRushCharge", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The pool is grown right away, and the tick prefix below repeats the check before
            // every tick in case the pool is replaced by a shorter one.
            Ensure();
            MethodInfo m = null;
            foreach (MethodInfo q in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (q.Name == "GameData_GameTick") { m = q; break; }
            }
            // Without the tick method, patched stays false, so a later matching assembly gets
            // another attempt.
            if (m == null)
            {
                Plugin.Log.LogWarning("DSP_Battle.Droplets: GameData_GameTick not found");
                return;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(Patches).GetMethod("DropletGuard")));
            patched = true;
            Plugin.Log.LogInfo("  patched DSP_Battle.Droplets.GameData_GameTick + dropletPool");
        }

        // 把 dropletPool 补到 144 个，并同步数组长度与 warpRushCharge。
        internal static void Ensure()
        {
            try
            {
                if (type == null || fPool == null) return;
                Array pool = fPool.GetValue(null) as Array;
                if (pool == null) return;
                int want = 144;
                // Only growth happens here: a pool of 144 or more is left untouched.
                if (pool.Length >= want) return;
                Type et = pool.GetType().GetElementType();
                ConstructorInfo c = et.GetConstructor(new Type[] { typeof(int) });
                Array arr = Array.CreateInstance(et, want);
                Array.Copy(pool, arr, pool.Length);
                for (int i = pool.Length; i < want; i++)
                {
                    // New droplets use a constructor taking their index when one exists, and a
                    // parameterless instance otherwise. Example: growing from 48 fills indexes 48
                    // through 143.
                    object o = c != null ? c.Invoke(new object[] { i }) : Activator.CreateInstance(et);
                    arr.SetValue(o, i);
                }
                fPool.SetValue(null, arr);
                if (fLen != null) fLen.SetValue(null, want);
                if (fList != null)
                {
                    System.Collections.IList il = fList.GetValue(null) as System.Collections.IList;
                    // The list is padded with zeros until its count matches the new pool length.
                    if (il != null) while (il.Count < want) il.Add(0);
                }
                Plugin.Log.LogInfo("dropletPool expanded: " + pool.Length + " -> " + want);
            }
            catch (Exception e) { Plugin.Log.LogWarning("dropletPool: " + e.Message); }
        }
    }

    internal static class FleetSync
    {
        internal const int VanillaLevel = 7;
        internal const int VanillaFleets = 8;
        static FieldInfo ff, fFleetId;
        /// <summary>
        /// Last tech level seen per module, starting at -1, so the first Sync always logs.
        /// </summary>
        static int lastG = -1, lastS = -1;

        internal static void Apply()
        {
            if (GameMain.mainPlayer == null) return;
            Mecha m = GameMain.mainPlayer.mecha;
            if (m == null) return;
            Sync(m.groundCombatModule, TechCap.LevelOf("地面编队扩容"), "ground", ref lastG);
            Sync(m.spaceCombatModule, TechCap.LevelOf("太空编队扩容"), "space", ref lastS);
        }

        /// <summary>
        /// Ceiling of squads/4 for positive counts. Examples: 8 gives 2 pages, 10 gives 3, 48 gives
        /// 12, and 0 gives (-1/4)+1 = 1 because integer division truncates toward zero.
        /// </summary>
        internal static int Pages(int squads)
        {
            return (squads - 1) / 4 + 1;
        }

        static void Sync(CombatModuleComponent c, int level, string tag, ref int last)
        {
            if (c == null) return;
            // The arrays are grown before fleetCount is raised, so the count never exceeds the
            // array length.
            Cap.Expand(c);
            int want;
            // At or below level 7, fleetCount is left to the game, and a message is logged only
            // when the level changes.
            if (level <= FleetSync.VanillaLevel)
            {
                if (level != last) Plugin.Log.LogInfo(tag + " vanilla range, fleetCount=" + c.fleetCount + " (tech Lv" + level + ", " + Pages(c.fleetCount) + " pages)");
                last = level;
                return;
            }
            // Two extra fleets per level above 7. Example: level 9 gives 8 + 2×2 = 12, level 23
            // gives 40, and level 27 or higher hits the 48 cap.
            want = VanillaFleets + 2 * (level - VanillaLevel);
            if (want > Plugin.Slots) want = Plugin.Slots;
            if (want < 1) want = 1;
            int cur = c.fleetCount;
            if (cur != want)
            {
                // 回降时，若超出部分还有已加入编队的战机，先保留当前 fleetCount。
                if (cur > want)
                {
                    // Counts fleets from index want onward that still have a fleetId. If any
                    // exist, the higher count is kept and lowering is retried on a later pass.
                    int active = ActiveFleets(c, want);
                    if (active > 0)
                    {
                        if (level != last) Plugin.Log.LogInfo(tag + " fleetCount=" + cur + " (tech Lv" + level + ", want " + want + ", " + active + " launched, keep)");
                        last = level;
                        return;
                    }
                }
                c.fleetCount = want;
                Plugin.Log.LogInfo(tag + " fleetCount: " + cur + " -> " + want + " (tech Lv" + level + ", " + Pages(want) + " pages)");
            }
            else if (level != last)
            {
                Plugin.Log.LogInfo(tag + " fleetCount=" + cur + " (tech Lv" + level + ", " + Pages(want) + " pages)");
            }
            // Recorded on every path, so the level-change logs fire once per change.
            last = level;
        }

        // 从 from 起 fleetId 非 0 的编队数。
        static int ActiveFleets(CombatModuleComponent c, int from)
        {
            try
            {
                if (ff == null) ff = typeof(CombatModuleComponent).GetField("moduleFleets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (ff == null) return 0;
                Array arr = ff.GetValue(c) as Array;
                if (arr == null) return 0;
                int n = 0;
                for (int i = from; i < arr.Length; i++)
                {
                    object o = arr.GetValue(i);
                    if (o == null) continue;
                    // The fleetId field is looked up from the runtime type of the first non-null
                    // element and cached for later calls.
                    if (fFleetId == null) fFleetId = o.GetType().GetField("fleetId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fFleetId == null) continue;
                    if ((int)fFleetId.GetValue(o) != 0) n++;
                }
                return n;
            }
            catch (Exception) { return 0; }
        }
    }

    // 机甲窗口的编队翻页按钮：从模板克隆，补到 Need 个。
    internal static class PageExpand
    {
        /// <summary>
        /// Matches Pages(Plugin.Slots), so every page of a full 48-fleet module has a button.
        /// </summary>
        internal const int Need = 12;

        internal static void Run(object window)
        {
            try
            {
                if (window == null) return;
                Type wt = window.GetType();
                FieldInfo fb = wt.GetField("fleetPageButtons", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fo = wt.GetField("fleetPageButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fb == null || fo == null) return;
                Array arr = fb.GetValue(window) as Array;
                Component tpl = fo.GetValue(window) as Component;
                // Nothing changes if a field or template is missing or there are already Need
                // buttons.
                if (arr == null || tpl == null || arr.Length >= Need) return;
                Type et = arr.GetType().GetElementType();
                Array dst = Array.CreateInstance(et, Need);
                Array.Copy(arr, dst, arr.Length);
                Transform par = tpl.transform.parent;
                for (int i = arr.Length; i < Need; i++)
                {
                    // Clones are parented under the template's own parent, so they sit in the same
                    // layout. A null clone leaves its array slot empty.
                    Component c = UnityEngine.Object.Instantiate(tpl, par);
                    if (c != null) dst.SetValue(c, i);
                }
                // The existing buttons are copied first, so the original buttons keep their
                // indexes 0 onward.
                fb.SetValue(window, dst);
                Plugin.Log.LogInfo("fleet page buttons: " + arr.Length + " -> " + Need);
            }
            catch (Exception e) { Plugin.Log.LogWarning("pageButtons: " + e.Message); }
        }
    }

    // UIZS_FleetPanel 刷新前按编队数补齐或删减条目（至少 4 个，至多 48 个）。
    internal static class ZSPanel
    {
        internal static void Fill(UIZS_FleetPanel p)
        {
            try
            {
                if (p == null) return;
                Type pt = typeof(UIZS_FleetPanel);
                FieldInfo fm = AccessTools.Field(pt, "mecha");
                object m = fm != null ? fm.GetValue(p) : null;
                if (m == null) return;
                Type mt = m.GetType();
                CombatModuleComponent gm = (CombatModuleComponent)AccessTools.Field(mt, "groundCombatModule").GetValue(m);
                CombatModuleComponent sm = (CombatModuleComponent)AccessTools.Field(mt, "spaceCombatModule").GetValue(m);
                // Both lists get the same count: the larger of the two modules' fleetCount, at
                // least 4 and at most Slots. Example: ground 12 and space 6 give 12 entries in
                // each list.
                int want = 4;
                if (gm != null && gm.fleetCount > want) want = gm.fleetCount;
                if (sm != null && sm.fleetCount > want) want = sm.fleetCount;
                if (want > Plugin.Slots) want = Plugin.Slots;
                FillOne(pt, p, "gFleetEntries", "groundFleetEntry", gm, want);
                FillOne(pt, p, "sFleetEntries", "SpaceFleetEntry", sm, want);
            }
            catch (Exception e) { Plugin.Log.LogWarning("zsPanel: " + e.Message); }
        }

        static void FillOne(Type t, UIZS_FleetPanel p, string listName, string tplName, CombatModuleComponent mod, int want)
        {
            FieldInfo fl = AccessTools.Field(t, listName);
            FieldInfo ft = AccessTools.Field(t, tplName);
            if (fl == null || ft == null || mod == null) return;
            System.Collections.IList list = fl.GetValue(p) as System.Collections.IList;
            UIZS_FleetEntry tpl = ft.GetValue(p) as UIZS_FleetEntry;
            if (list == null || tpl == null) return;
            // Surplus entries are removed from the end, and their GameObjects are destroyed so no
            // orphan UI stays on screen.
            while (list.Count > want)
            {
                int i = list.Count - 1;
                UIZS_FleetEntry e0 = list[i] as UIZS_FleetEntry;
                list.RemoveAt(i);
                if (e0 != null)
                {
                    try { UnityEngine.Object.Destroy(e0.gameObject); }
                    catch (Exception) { }
                }
            }
            int added = 0;
            while (list.Count < want)
            {
                int i = list.Count;
                UIZS_FleetEntry e = UnityEngine.Object.Instantiate(tpl, tpl.transform.parent);
                // Stops if a clone comes back null; otherwise the count would never rise and the
                // loop would not end.
                if (e == null) break;
                // _Create runs before the index and panel are assigned, and _Init runs after. A
                // failing _Init is ignored, and the entry is still added.
                e._Create();
                e.fleetIndex = i;
                // The protoId comes from the module's fleet array when the index is in range, and
                // is 0 otherwise.
                e.fleetProtoId = i < mod.moduleFleets.Length ? mod.moduleFleets[i].protoId : 0;
                e.fleetPanel = p;
                try { e._Init(GameMain.data); } catch (Exception) { }
                list.Add(e);
                added++;
            }
            if (added > 0) Plugin.Log.LogInfo(listName + " entries: +" + added + " -> " + list.Count);
        }
    }
}
