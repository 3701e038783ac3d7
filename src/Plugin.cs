/*
 * Grows the fleet and pose arrays of the mecha's ground and space combat modules to 48 slots, and
 * keeps fleetCount, the fleet page buttons, the battle panel entries and a companion assembly's
 * droplet pool in line with that size. Awake installs Harmony patches whose handlers in Patches
 * pass the work to Cap, PageExpand, ZSPanel and TcfvDroplets. Update runs tech and fleet-count
 * sync every 60th frame. Around Setup(int, GameData) the arrays are first shrunk to VanillaFleets
 * and then expanded and filled again. Import and replenishing also expand them, and GameTick
 * clamps fleetCount to the table length. Most steps catch their own exceptions, so one failed
 * lookup turns off one feature and the rest keep running.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VoidFleetCap
{
    /// <summary>
    /// BepInEx entry point. Unity calls Awake once and Update every frame on this MonoBehaviour.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "mirovik.VoidFleetCap";
        public const string NAME = "VoidFleetCap";
        public const string VERSION = "1.3.7";

        /// <summary>
        /// Set in Awake before Install runs. Every static helper logs through it, so none of them
        /// may run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Target length of the mecha fleet and pose arrays, and the upper bound for fleetCount in
        /// FleetSync and for the entry count in ZSPanel; 48 slots at four per page gives Pages(48)
        /// = 12, the button count PageExpand ensures.
        /// </summary>
        internal const int Slots = 48;

        private void Awake()
        {
            Log = Logger;
            // An exception escaping Install is logged, not thrown, so patches applied before the
            // failure stay in place.
            try { Install(); }
            catch (Exception e) { Log.LogError("install failed: " + e); }
        }

        private void Install()
        {
            // One Harmony instance keyed by GUID owns every patch here, including the ones
            // TcfvDroplets adds later through the same object.
            var h = new Harmony(GUID);
            var t = typeof(CombatModuleComponent);

            // Handlers are looked up by name on Patches, so renaming one there breaks its patch.
            var prep = new HarmonyMethod(typeof(Patches).GetMethod("Prep"));
            var finish = new HarmonyMethod(typeof(Patches).GetMethod("Finish"));
            var clamp = new HarmonyMethod(typeof(Patches).GetMethod("Clamp"));

            // Prefix on GameTick, so fleetCount is clamped to the fleet array length before every
            // tick.
            TryPatch("GameTick/clamp", delegate
            {
                h.Patch(t.GetMethod("GameTick", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                    clamp, null, null);
            });
            // Finish runs as a postfix, so a loaded module is trimmed and expanded to 48 after the
            // game's Import has read its data.
            TryPatch("Import", delegate
            {
                h.Patch(t.GetMethod("Import", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                    null, finish, null);
            });
            // RepairGroundModule runs as a prefix, so a ground module with empty extra slots is
            // cut to one slot before the game writes it.
            TryPatch("Export", delegate
            {
                h.Patch(t.GetMethod("Export", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                    new HarmonyMethod(typeof(Patches).GetMethod("RepairGroundModule")), null, null);
            });
            // Both methods are optional: when GetMethod returns null the patch is skipped
            // silently, and an exception only logs a warning rather than stopping Install.
            try
            {
                var rep = t.GetMethod("AutoReplenishAllFleets", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (rep != null)
                    h.Patch(rep,
                        new HarmonyMethod(typeof(Patches).GetMethod("ReplenishPrep")), null, null);
                // This prefix returns bool, so ReplenishFleet is skipped when the index falls
                // outside the fleet array.
                var rf = t.GetMethod("ReplenishFleet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (rf != null)
                    h.Patch(rf,
                        new HarmonyMethod(typeof(Patches).GetMethod("ReplenishIndex")), null, null);
            }
            catch (Exception e) { Log.LogWarning("replenish patch: " + e.Message); }

            // The overload is chosen by parameter types. Prep runs before Setup(int, GameData) and
            // Finish after it, so the game's setup sees at most VanillaFleets entries and the
            // arrays are expanded again afterwards.
            TryPatch("Setup(Int32)", delegate
            {
                h.Patch(t.GetMethod("Setup",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                        null, new Type[] { typeof(int), typeof(GameData) }, null),
                    prep, finish, null);
            });
            // The prefab overload only gets the ground-slot trim, as a postfix.
            TryPatch("Setup(PrefabDesc)", delegate
            {
                h.Patch(t.GetMethod("Setup",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                        null, new Type[] { typeof(PrefabDesc), typeof(GameData) }, null),
                    null, new HarmonyMethod(typeof(Patches).GetMethod("RepairGroundModule")), null);
            });

            // Postfix on window creation, when the page button array already exists; it adds
            // buttons up to 12.
            TryPatch("UIMechaWindow._OnCreate/pageButtons", delegate
            {
                h.Patch(AccessTools.Method(typeof(UIMechaWindow), "_OnCreate", null, null),
                    null, new HarmonyMethod(typeof(Patches).GetMethod("PageButtons")), null);
            });

            // Prefix with ref __result. Returning false replaces the game's hash cost for techs
            // that have base values in TechCap.
            TryPatch("TechProto.GetHashNeeded", delegate
            {
                h.Patch(AccessTools.Method(typeof(TechProto), "GetHashNeeded", null, null),
                    new HarmonyMethod(typeof(Patches).GetMethod("HashNeeded")), null);
            });

            // Prefix, so the entries are filled before the panel's own refresh walks them.
            TryPatch("UIZS_FleetPanel.RefreshCompletely/entries", delegate
            {
                h.Patch(AccessTools.Method(typeof(UIZS_FleetPanel), "RefreshCompletely", null, null),
                    new HarmonyMethod(typeof(Patches).GetMethod("ZSFleetEntries")), null);
            });

            Log.LogInfo(VERSION + " installed, slots=" + Slots
                + " fleetTechMax=23 droneRateMax=20 droneDurabilityMax=30");

            // The companion assembly may load before or after this plugin. The event covers later
            // loads and the loop below covers assemblies already loaded. Attach ignores any other
            // assembly and does nothing more after one success.
            AppDomain.CurrentDomain.AssemblyLoad += delegate(object s, AssemblyLoadEventArgs e)
            {
                try { TcfvDroplets.Attach(e.LoadedAssembly, h); }
                catch (Exception) { }
            };
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { TcfvDroplets.Attach(a, h); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs one patch step. An exception is logged with its label and does not stop the later
        /// steps.
        /// </summary>
        private static void TryPatch(string label, Action a)
        {
            try { a(); Log.LogInfo("  patched " + label); }
            catch (Exception e) { Log.LogError("  patch " + label + " failed: " + e.Message); }
        }

        private int tick;

        private void Update()
        {
            // The sync runs on frames 60, 120, 180 and so on. The two steps are caught separately,
            // so a failing tech step still lets fleet sync run.
            if (++tick % 60 != 0) return;
            try { TechCap.Apply(); } catch (Exception e) { Log.LogWarning("tech: " + e.Message); }
            try { FleetSync.Apply(); } catch (Exception e) { Log.LogWarning("sync: " + e.Message); }
        }
    }

    /// <summary>
    /// Harmony fills __instance, __result, fleetIndex and levelRequest by parameter name, so these
    /// names must stay as they are; each handler passes the call to the class that holds its logic.
    /// </summary>
    internal static class Patches
    {
        public static void Prep(CombatModuleComponent __instance)
        {
            // Cuts both arrays to VanillaFleets (8) before the game's Setup runs.
            Cap.Shrink(__instance, FleetSync.VanillaFleets);
        }

        public static void Finish(CombatModuleComponent __instance)
        {
            // A qualifying ground module is cut to one slot first. Expand then grows only the
            // mecha's own modules to 48.
            Cap.TrimPhantomGroundSlots(__instance);
            Cap.Expand(__instance);
        }

        public static void RepairGroundModule(CombatModuleComponent __instance)
        {
            Cap.TrimPhantomGroundSlots(__instance);
        }

        public static void Clamp(CombatModuleComponent __instance)
        {
            Cap.Clamp(__instance);
        }

        // 走到伴随模组的 GameTick 前补齐处理池，不依赖加载顺序
        public static void DropletGuard()
        {
            TcfvDroplets.Ensure();
        }

        public static void PageButtons(object __instance)
        {
            PageExpand.Run(__instance);
        }

        public static void ZSFleetEntries(UIZS_FleetPanel __instance)
        {
            ZSPanel.Fill(__instance);
        }

        // 自动补弹前先把编队表扩到 48，并把 fleetCount 压回表长
        public static void ReplenishPrep(CombatModuleComponent __instance)
        {
            // Exceptions are swallowed so the game's replenish still runs.
            try { Cap.Expand(__instance); Cap.Clamp(__instance); }
            catch (Exception) { }
        }

        // 索引超出编队表时跳过原方法
        public static bool ReplenishIndex(CombatModuleComponent __instance, int fleetIndex)
        {
            try
            {
                var f = AccessTools.Field(typeof(CombatModuleComponent), "moduleFleets");
                Array a = f.GetValue(__instance) as Array;
                if (a == null) return true;
                // False makes Harmony skip ReplenishFleet: with a 48-long table, index 48 or -1 is
                // skipped and 0..47 proceed. A null array or any exception returns true and the
                // game's method runs.
                return fleetIndex >= 0 && fleetIndex < a.Length;
            }
            catch (Exception) { return true; }
        }

        // 有基础值记录的科技按请求等级重算所需哈希
        public static bool HashNeeded(TechProto __instance, int levelRequest, ref long __result)
        {
            // Any exception returns true, so the game's own GetHashNeeded result stands.
            try
            {
                if (__instance == null) return true;
                long b;
                // With no base hash or base level recorded for this tech ID, the game computes the
                // cost itself.
                if (!TechCap.BaseHash.TryGetValue(__instance.ID, out b)) return true;
                int baseLv;
                if (!TechCap.BaseLevel.TryGetValue(__instance.ID, out baseLv)) return true;

                int m = __instance.MaxLevel;
                int l = levelRequest;
                // The level is clamped to the range from baseLv to MaxLevel. At or below the base
                // level, the recorded base hash b is returned unchanged.
                if (l > m) l = m;
                if (l < baseLv) l = baseLv;
                if (l <= baseLv) { __result = b; return false; }

                int pt;
                if (TechCap.Points.TryGetValue(__instance.ID, out pt) && pt > 0)
                {
                    // Cubic curve when TechCap.Points has a positive entry: for l = 20 and pt =
                    // 3600, base60 = 1,000,000 and v = 1,000,000 × 3600 / 3600 = 1,000,000. The
                    // result never drops below b.
                    double base60 = 1000000.0 * Math.Pow(l / 20.0, 3.0);
                    long v = (long)Math.Round(base60 * 3600.0 / pt);
                    if (v < b) v = b;
                    __result = v;
                    return false;
                }

                // Otherwise the cost grows with the square of level over base level: baseLv 7 and
                // l 14 give t = 2, so the cost is four times b.
                double t = (double)l / baseLv;
                __result = (long)Math.Round(b * t * t);
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    // 机甲战斗模组的编队槽位扩容
    internal static class Cap
    {
        internal static int Slots { get { return Plugin.Slots; } }

        /// <summary>
        /// Reflection handles cached by Fields. ff and fp are the fleet and pose array fields. The
        /// rest are members of the fleet element type and ItemProto's static fighter id arrays.
        /// </summary>
        private static FieldInfo ff, fp, fCount, fProto, fIsSpace;
        private static MethodInfo mCreate, mSet2, mSet3;
        private static Type mSet3Type;
        private static FieldInfo fGround, fSmall, fLarge;

        /// <summary>
        /// Resolves every handle once, with ff serving as the done flag. If moduleFleets is not
        /// found, the lookup repeats on each call and callers return on ff == null.
        /// </summary>
        static void Fields()
        {
            if (ff != null) return;
            ff = typeof(CombatModuleComponent).GetField("moduleFleets",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fp = typeof(CombatModuleComponent).GetField("moduleFleetPoses",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fCount = typeof(CombatModuleComponent).GetField("fleetCount",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            fIsSpace = typeof(CombatModuleComponent).GetField("isSpace",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ff == null) return;
            // Element-type members: protoId, a static Create(int), and the SetItemId overloads,
            // told apart by parameter count. The third parameter's type is kept for Size.
            Type e = ff.FieldType.GetElementType();
            fProto = e.GetField("protoId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            mCreate = e.GetMethod("Create", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new Type[] { typeof(int) }, null);
            foreach (MethodInfo m in e.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "SetItemId") continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 2) mSet2 = m;
                else if (p.Length == 3) { mSet3 = m; mSet3Type = p[2].ParameterType; }
            }
            fGround = typeof(ItemProto).GetField("kFighterGroundIds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            fSmall = typeof(ItemProto).GetField("kFighterSpaceSmallIds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            fLarge = typeof(ItemProto).GetField("kFighterSpaceLargeIds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>
        /// Shared by FillFleets' warning and its ready message, so only one of the two is logged,
        /// and only once while the game runs.
        /// </summary>
        static bool logged;

        // 只对机甲本体的地面 / 太空模组操作
        internal static bool IsMecha(CombatModuleComponent c)
        {
            try
            {
                if (c == null || GameMain.mainPlayer == null) return false;
                Mecha m = GameMain.mainPlayer.mecha;
                if (m == null) return false;
                // Compares references with the mecha's two module objects. Any other component, or
                // no player yet, gives false.
                return c == m.groundCombatModule || c == m.spaceCombatModule;
            }
            catch (Exception) { return false; }
        }

        internal static void Shrink(CombatModuleComponent c, int len)
        {
            try
            {
                Fields();
                // Only components with entityId at or below zero are touched. Arrays already at or
                // below len are left alone, so this never grows anything.
                if (c == null || c.entityId > 0 || ff == null) return;
                if (c.moduleFleets != null && c.moduleFleets.Length > len) ResizeTo(ff, c, len);
                if (c.moduleFleetPoses != null && c.moduleFleetPoses.Length > len) ResizeTo(fp, c, len);
            }
            catch (Exception e) { Plugin.Log.LogWarning("shrink: " + e.Message); }
        }

        // 清理地面模组膨胀出的 1..7 空编队坑位，只保留 0 号编队。
        internal static void TrimPhantomGroundSlots(CombatModuleComponent component)
        {
            // Acts only on an entity-bound ground module whose fleetCount is 1.
            if (component == null || component.entityId <= 0 || component.isSpace
                || component.fleetCount != 1)
                return;
            ModuleFleet[] fleets = component.moduleFleets;
            Pose[] poses = component.moduleFleetPoses;
            // Requires both arrays at exactly VanillaFleets and fleet 0 holding a proto and
            // fighters. If slots 1..7 all have protoId 0, null fighters and fleetId 0, both arrays
            // become length 1; any used slot leaves them untouched.
            if (fleets == null || fleets.Length != FleetSync.VanillaFleets || poses == null || poses.Length != FleetSync.VanillaFleets
                || fleets[0].protoId <= 0 || fleets[0].fighters == null)
                return;
            for (int i = 1; i < fleets.Length; i++)
                if (fleets[i].protoId != 0 || fleets[i].fighters != null || fleets[i].fleetId != 0)
                    return;
            // Array.Resize creates new arrays in the locals, so they have to be assigned back to
            // the component.
            Array.Resize(ref fleets, 1);
            Array.Resize(ref poses, 1);
            component.moduleFleets = fleets;
            component.moduleFleetPoses = poses;
        }

        internal static void Expand(CombatModuleComponent c)
        {
            try
            {
                Fields();
                if (c == null || ff == null || fp == null) return;
                // Other modules keep their length. For the mecha's modules, this is what restores
                // 48 after Shrink.
                if (!IsMecha(c)) return;
                // Both arrays are grown before filling, so the fill steps see 48 entries. Existing
                // entries keep their indexes.
                ResizeTo(ff, c, Slots);
                ResizeTo(fp, c, Slots);
                FillFleets(c);
                FillPoses(c);
            }
            catch (Exception e) { Plugin.Log.LogWarning("expand: " + e.Message); }
        }

        // 新增坑位：按首个已有编队的 protoId 新建编队，并按地面 / 太空写入战机物品
        static void FillFleets(CombatModuleComponent c)
        {
            Array arr = ff.GetValue(c) as Array;
            if (arr == null || fProto == null) return;

            if (mCreate == null) { if (!logged) { logged = true; Plugin.Log.LogWarning("slots: ModuleFleet.Create not found, skipped"); } return; }
            {
                int protoId = 0;
                // The proto id comes from the first slot with a nonzero protoId. A module with no
                // fleet at all gets no new fleets.
                for (int i = 0; i < arr.Length; i++)
                {
                    object f = arr.GetValue(i);
                    if (f == null) continue;
                    int p = (int)fProto.GetValue(f);
                    if (p != 0) { protoId = p; break; }
                }
                if (protoId == 0) return;
                bool space = fIsSpace != null && (bool)fIsSpace.GetValue(c);
                int ground = IdOf(fGround), small = IdOf(fSmall), large = IdOf(fLarge);

                int made = 0;
                // Slot 0 is never replaced, and null entries are skipped. Only slots whose protoId
                // is 0 get a new fleet, so a second Expand on the same module makes nothing.
                for (int i = 1; i < arr.Length; i++)
                {
                    object old = arr.GetValue(i);
                    if (old == null || (int)fProto.GetValue(old) != 0) continue;
                    object f = Make(protoId, space, ground, small, large);
                    if (f == null) continue;
                    arr.SetValue(f, i);
                    made++;
                }
                if (!logged) { logged = true; Plugin.Log.LogInfo("slots ready: len=" + arr.Length + " made=" + made); }
            }
        }

        static object Make(int protoId, bool space, int ground, int small, int large)
        {
            if (mCreate == null) return null;
            object f = mCreate.Invoke(null, new object[] { protoId });
            try
            {
                if (space)
                {
                    // A space fleet gets the first small fighter id with size 0 and, through the
                    // three-parameter overload only, the first large id with size 1. A ground
                    // fleet prefers the two-parameter overload.
                    if (mSet3 != null && small > 0) mSet3.Invoke(f, new object[] { -1, small, Size(0) });
                    else if (mSet2 != null && small > 0) mSet2.Invoke(f, new object[] { -1, small });
                    if (mSet3 != null && large > 0) mSet3.Invoke(f, new object[] { -1, large, Size(1) });
                }
                else if (ground > 0)
                {
                    if (mSet2 != null) mSet2.Invoke(f, new object[] { -1, ground });
                    else if (mSet3 != null) mSet3.Invoke(f, new object[] { -1, ground, Size(0) });
                }
            }
            catch (Exception) { }
            // The fleet is returned even if setting an item threw, so it may hold no fighter item.
            return f;
        }

        static object Size(int v)
        {
            // Returns the plain int when the parameter type is unknown or the conversion throws.
            // Otherwise Enum.ToObject turns 0 or 1 into the matching enum value.
            if (mSet3Type == null) return v;
            try { return Enum.ToObject(mSet3Type, v); }
            catch (Exception) { return v; }
        }

        static int IdOf(FieldInfo f)
        {
            try
            {
                // Returns the first element of a static int array, or 0 when the field, the array
                // or its first element is absent. Make skips an item kind whose id is 0.
                if (f == null) return 0;
                int[] a = f.GetValue(null) as int[];
                if (a == null || a.Length == 0) return 0;
                return a[0];
            }
            catch (Exception) { return 0; }
        }

        // 扩容后的姿态位从前八份循环复用补齐
        static void FillPoses(CombatModuleComponent c)
        {
            Array arr = fp.GetValue(c) as Array;
            if (arr == null) return;
            if (arr.Length <= FleetSync.VanillaFleets) return;
            // Every slot from VanillaFleets up is overwritten with a copy of one of the first
            // eight poses in turn: index 8 gets pose 0, index 19 gets pose 3 and index 47 gets
            // pose 7.
            for (int i = FleetSync.VanillaFleets; i < arr.Length; i++)
            {
                object old = arr.GetValue(i % FleetSync.VanillaFleets);
                if (old != null) arr.SetValue(old, i);
            }
        }

        // fleetCount 大于编队数组长度时压回数组长度
        internal static void Clamp(CombatModuleComponent c)
        {
            try
            {
                Fields();
                if (c == null || ff == null || fCount == null) return;
                Array arr = ff.GetValue(c) as Array;
                if (arr == null) return;
                int fc = (int)fCount.GetValue(c);
                // Only lowers the count: fleetCount 50 on a 48-long array becomes 48, while 10
                // stays 10. Errors are ignored.
                if (fc > arr.Length) fCount.SetValue(c, arr.Length);
            }
            catch (Exception) { }
        }

        static void ResizeTo(FieldInfo f, object o, int len)
        {
            Array a = f.GetValue(o) as Array;
            // The same length does nothing. Otherwise a new array of len is made and the first
            // min(old, len) elements are copied, so growing adds default elements at the end and
            // shrinking drops the tail.
            if (a == null || a.Length == len) return;
            Type et = a.GetType().GetElementType();
            int keep = Mathf.Min(a.Length, len);
            Array n = Array.CreateInstance(et, len);
            Array.Copy(a, n, keep);
            f.SetValue(o, n);
        }
    }

    // DSP_Battle 的 Droplets 处理池不足时补齐，并在其 GameTick 前再检查一次
    internal static class TcfvDroplets
    {
        private static bool patched;
        private static Type type;
        private static FieldInfo fPool, fLen, fList;

        internal static void Attach(Assembly asm, Harmony h)
        {
            // After one successful patch, every later call returns at once.
            if (patched || asm == null) return;
            string an;
            try { an = asm.GetName().Name; }
            catch (Exception) { return; }
            // Only an assembly with this exact simple name is handled.
            if (an != "DSP_Battle") return;
            Type t = asm.GetType("DSP_Battle.Droplets");
            if (t == null) return;
            type = t;
            fPool = t.GetField("dropletPool", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            fLen = t.GetField("dropletArrayLength", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Static fields read by Ensure. fLen and fList are optional and skipped when null.
            fList = t.GetField("warpRushCharge", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Grows the pool at once, before the tick prefix exists.
            Ensure();

            MethodInfo m = null;
            foreach (MethodInfo x in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                if (x.Name == "GameData_GameTick") { m = x; break; }
            // If the tick method is not found, patched stays false, so a later matching assembly
            // is tried again.
            if (m == null) { Plugin.Log.LogWarning("DSP_Battle.Droplets: GameData_GameTick not found"); return; }
            h.Patch(m, new HarmonyMethod(typeof(Patches).GetMethod("DropletGuard")), null, null);
            patched = true;
            Plugin.Log.LogInfo("  patched DSP_Battle.Droplets.GameData_GameTick + dropletPool");
        }

        internal static void Ensure()
        {
            try
            {
                if (type == null || fPool == null) return;
                Array pool = fPool.GetValue(null) as Array;
                if (pool == null) return;
                // need is 144. A pool already that size or larger is left alone, so calling this
                // on every tick costs little.
                int need = 12 * 12;
                if (pool.Length >= need) return;
                Type et = pool.GetType().GetElementType();
                ConstructorInfo ctor = et.GetConstructor(new Type[] { typeof(int) });
                Array n = Array.CreateInstance(et, need);
                Array.Copy(pool, n, pool.Length);
                for (int i = pool.Length; i < need; i++)
                    n.SetValue(ctor != null ? ctor.Invoke(new object[] { i }) : Activator.CreateInstance(et), i);
                fPool.SetValue(null, n);
                if (fLen != null) fLen.SetValue(null, need);
                if (fList != null)
                {
                    IList l = fList.GetValue(null) as IList;
                    if (l != null)
                        while (l.Count < need) l.Add(0);
                }
                Plugin.Log.LogInfo("dropletPool expanded: " + pool.Length + " -> " + need);
            }
            catch (Exception e) { Plugin.Log.LogWarning("dropletPool: " + e.Message); }
        }
    }

    // 按地面 / 太空编队扩容科技等级同步 fleetCount：7 级以内不动，之后每级 +2，最多 48，一页 4 队。
    internal static class FleetSync
    {
        internal const int VanillaLevel = 7;
        /// <summary>
        /// Native fleet array length. It is also the shrink target before Setup and the cycle
        /// length of the poses in Cap.
        /// </summary>
        internal const int VanillaFleets = 8;

        private static FieldInfo ff, fFleetId;

        /// <summary>
        /// Each module keeps its own last level in lastG or lastS, so the unchanged state is not
        /// logged again every sync.
        /// </summary>
        internal static void Apply()
        {
            if (GameMain.mainPlayer == null) return;
            Mecha m = GameMain.mainPlayer.mecha;
            if (m == null) return;
            Sync(m.groundCombatModule, TechCap.LevelOf("地面编队扩容"), "ground", ref lastG);
            Sync(m.spaceCombatModule, TechCap.LevelOf("太空编队扩容"), "space", ref lastS);
        }

        // 每页 4 队时的页数
        internal static int Pages(int squads)
        {
            // Ceiling of squads / 4, with at least one page: 10 squads give 9/4+1 = 3 pages, 48
            // give 12, and 0 gives 1 because -1/4 truncates to 0.
            return (squads - 1) / 4 + 1;
        }

        static void Sync(CombatModuleComponent c, int level, string tag, ref int last)
        {
            if (c == null) return;
            // Expanding first keeps the table at 48, so a fleetCount set below always fits inside
            // it.
            Cap.Expand(c);
            // At level 7 or below, fleetCount is left to the game.
            if (level <= VanillaLevel)
            {
                if (level != last) Plugin.Log.LogInfo(tag + " vanilla range, fleetCount=" + c.fleetCount
                    + " (tech Lv" + level + ", " + Pages(c.fleetCount) + " pages)");
                last = level;
                return;
            }
            // Level 8 wants 10 fleets, level 20 wants 34 and level 27 wants 48. Level 28 would
            // give 50 and is capped at 48.
            int want = VanillaFleets + 2 * (level - VanillaLevel);
            if (want > Cap.Slots) want = Cap.Slots;
            if (want < 1) want = 1;
            int now = c.fleetCount;
            if (now != want)
            {
                if (now > want)
                {
                    // A shrink waits while any slot at index want or above has a nonzero fleetId.
                    // It is retried on each later sync until none does.
                    int active = ActiveFleets(c, want);
                    if (active > 0)
                    {
                        if (level != last) Plugin.Log.LogInfo(tag + " fleetCount=" + now + " (tech Lv" + level
                            + ", want " + want + ", " + active + " launched, keep)");
                        last = level;
                        return;
                    }
                }
                c.fleetCount = want;
                Plugin.Log.LogInfo(tag + " fleetCount: " + now + " -> " + want + " (tech Lv" + level + ", " + Pages(want) + " pages)");
            }
            else if (level != last) Plugin.Log.LogInfo(tag + " fleetCount=" + now + " (tech Lv" + level + ", " + Pages(want) + " pages)");
            last = level;
        }

        /// <summary>
        /// Counts slots from index from with a nonzero fleetId. Any failure counts zero, which lets
        /// the shrink go ahead.
        /// </summary>
        static int ActiveFleets(CombatModuleComponent c, int from)
        {
            try
            {
                if (ff == null) ff = typeof(CombatModuleComponent).GetField("moduleFleets",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (ff == null) return 0;
                Array a = ff.GetValue(c) as Array;
                if (a == null) return 0;
                int n = 0;
                for (int i = from; i < a.Length; i++)
                {
                    object f = a.GetValue(i);
                    if (f == null) continue;
                    if (fFleetId == null) fFleetId = f.GetType().GetField("fleetId",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fFleetId == null) continue;
                    if ((int)fFleetId.GetValue(f) != 0) n++;
                }
                return n;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Starting at -1 makes the first Apply log each module's state.
        /// </summary>
        static int lastG = -1, lastS = -1;
    }

    // 编队页码按钮不足 12 个时按模板复制补齐
    internal static class PageExpand
    {
        /// <summary>
        /// Twelve pages hold 48 fleets at four per page.
        /// </summary>
        internal const int Need = 12;

        internal static void Run(object window)
        {
            try
            {
                if (window == null) return;
                Type t = window.GetType();
                FieldInfo fa = t.GetField("fleetPageButtons", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fi = t.GetField("fleetPageButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fa == null || fi == null) return;
                Array arr = fa.GetValue(window) as Array;
                Component tpl = fi.GetValue(window) as Component;
                // Returns when the array or template is absent or already holds 12 or more, so
                // creating the window again adds no duplicates.
                if (arr == null || tpl == null || arr.Length >= Need) return;
                Type et = arr.GetType().GetElementType();
                Array n = Array.CreateInstance(et, Need);
                Array.Copy(arr, n, arr.Length);
                Transform parent = tpl.transform.parent;
                for (int i = arr.Length; i < Need; i++)
                {
                    // Clones are placed under the template's parent, beside it. A null clone
                    // leaves that entry empty.
                    Component b = UnityEngine.Object.Instantiate(tpl, parent);
                    if (b != null) n.SetValue(b, i);
                }
                fa.SetValue(window, n);
                Plugin.Log.LogInfo("fleet page buttons: " + arr.Length + " -> " + Need);
            }
            catch (Exception e) { Plugin.Log.LogWarning("pageButtons: " + e.Message); }
        }
    }

    // 战斗面板的地面 / 太空编队条目按 fleetCount 补齐
    internal static partial class ZSPanel
    {
        private static FieldInfo fMecha, fGround, fSpace, fGTpl, fSTpl, fMcGround, fMcSpace;
        private static bool fieldsReady;

        /// <summary>
        /// Runs once: fieldsReady is set before the lookups, so a field that is not found stays
        /// null and its feature is skipped rather than looked up again.
        /// </summary>
        static void Fields()
        {
            if (fieldsReady) return;
            fieldsReady = true;
            Type t = typeof(UIZS_FleetPanel);
            fMecha = AccessTools.Field(t, "mecha");
            fGround = AccessTools.Field(t, "gFleetEntries");
            fSpace = AccessTools.Field(t, "sFleetEntries");
            fGTpl = AccessTools.Field(t, "groundFleetEntry");
            fSTpl = AccessTools.Field(t, "SpaceFleetEntry");
            fMcGround = AccessTools.Field(typeof(Mecha), "groundCombatModule");
            fMcSpace = AccessTools.Field(typeof(Mecha), "spaceCombatModule");
        }

        internal static void Fill(UIZS_FleetPanel p)
        {
            try
            {
                if (p == null) return;
                Fields();
                if (fMecha == null) return;
                object m = fMecha.GetValue(p);
                if (m == null) return;
                CombatModuleComponent g = fMcGround != null ? (CombatModuleComponent)fMcGround.GetValue(m) : null;
                CombatModuleComponent s = fMcSpace != null ? (CombatModuleComponent)fMcSpace.GetValue(m) : null;
                // Both lists are sized to the larger fleetCount, at least 4 and at most 48: ground
                // 10 and space 6 give 10 entries in each list.
                int need = 4;
                if (g != null && g.fleetCount > need) need = g.fleetCount;
                if (s != null && s.fleetCount > need) need = s.fleetCount;
                if (need > Plugin.Slots) need = Plugin.Slots;

                // FillOne gets the list field, its template field, the module and the target
                // count.
                FillOne(p, fGround, fGTpl, g, need);
                FillOne(p, fSpace, fSTpl, s, need);
            }
            catch (Exception e) { Plugin.Log.LogWarning("zsPanel: " + e.Message); }
        }
    }
}
