/*
 * Caps the levels of four named technologies by editing both the loaded tech prototypes and the
 * saved per-tech states, and pulls any other saved tech back down to its prototype maximum. Of and
 * Find pick the prototype for a name, preferring the entry whose Level equals the wanted tier.
 * Apply must run after the tech table and the game history exist, because it returns early
 * otherwise. Across calls, Apply fills the shared BaseHash, BaseLevel and Points tables once per
 * tech ID and writes its summary log only on the first call.
 */
namespace VoidFleetCap
{
    internal static class TechCap
    {
        // 目标科技：名称、优先匹配的 tier、最大等级。
        private struct Target { public string Name; public int Tier; public int Max; }
        /// <summary>
        /// Each entry gives the name to match, the prototype Level preferred among same-named
        /// entries, and the cap written to MaxLevel.
        /// </summary>
        private static readonly Target[] Targets = new Target[]
        {
            new Target { Name = "地面编队扩容", Tier = 7, Max = 23 },
            new Target { Name = "太空编队扩容", Tier = 7, Max = 23 },
            new Target { Name = "战斗无人机射速", Tier = 5, Max = 20 },
            new Target { Name = "战斗无人机耐久", Tier = 5, Max = 30 },
        };

        /// <summary>
        /// Set by the first Apply that passes its guards, so the report and level dumps are logged
        /// once per process.
        /// </summary>
        private static bool logged;
        // 目标科技首次处理时的哈希与对应等级。key = 科技 ID。
        internal static readonly System.Collections.Generic.Dictionary<int, long> BaseHash
            = new System.Collections.Generic.Dictionary<int, long>();
        internal static readonly System.Collections.Generic.Dictionary<int, int> BaseLevel
            = new System.Collections.Generic.Dictionary<int, int>();
        // ItemPoints 中的最大值。
        internal static readonly System.Collections.Generic.Dictionary<int, int> Points
            = new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Returns the first exact tier match at once; otherwise it returns the same-named entry
        /// with the highest Level. For example, with entries at Level 5 and 6 and tier 7, it
        /// returns the Level 6 entry. It returns null if the table is not loaded or no name
        /// matches.
        /// </summary>
        internal static TechProto Find(string name, int tier)
        {
            var arr = LDB.techs != null ? LDB.techs.dataArray : null;
            if (arr == null) return null;
            TechProto best = null;
            foreach (var p in arr)
            {
                if (p != null && p.name == name)
                {
                    if (p.Level == tier) return p;
                    if (best == null || p.Level > best.Level) best = p;
                }
            }
            return best;
        }

        private static Target TargetOf(string name)
        {
            foreach (var t in Targets) if (t.Name == name) return t;
            // Names not in Targets fall back to tier 7 and cap 23.
            return new Target { Name = name, Tier = 7, Max = 23 };
        }

        /// <summary>
        /// Only non-null results are stored, so a failed lookup is retried on the next call.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, TechProto> cache
            = new System.Collections.Generic.Dictionary<string, TechProto>();

        internal static TechProto Of(string name)
        {
            TechProto p;
            if (cache.TryGetValue(name, out p) && p != null) return p;
            p = Find(name, TargetOf(name).Tier);
            if (p != null) cache[name] = p;
            return p;
        }
        internal static int IdOf(string name) { var p = Of(name); return p != null ? p.ID : 0; }
        /// <summary>
        /// Returns -1 when there is no history or no prototype, and 0 when the tech has no saved
        /// state.
        /// </summary>
        internal static int LevelOf(string name)
        {
            if (GameMain.history == null) return -1;
            var p = Of(name);
            if (p == null) return -1;
            TechState st;
            if (!GameMain.history.techStates.TryGetValue(p.ID, out st)) return 0;
            return st.curLevel;
        }

        internal static void Apply()
        {
            if (LDB.techs == null || LDB.techs.dataArray == null) return;
            var history = GameMain.history;
            if (history == null) return;
            var report = new System.Collections.Generic.List<string>();

            foreach (var t in Targets)
            {
                var p = Find(t.Name, t.Tier);
                if (p == null) { report.Add(t.Name + ":NOTFOUND"); continue; }

                if (p.Level != t.Tier) report.Add(t.Name + ":TIERMISS(want" + t.Tier + ",got" + p.Level + ")");
                // 记录初始哈希、对应等级与 ItemPoints 最大值。
                if (!BaseHash.ContainsKey(p.ID))
                {
                    // Clamped to at least 1, so a prototype with Level 0 records its hash at level
                    // 1.
                    int blv = System.Math.Max(1, p.Level);
                    BaseLevel[p.ID] = blv;
                    BaseHash[p.ID] = p.GetHashNeeded(blv);
                    int pmax = 0;
                    if (p.ItemPoints != null) foreach (var v in p.ItemPoints) if (v > pmax) pmax = v;
                    Points[p.ID] = pmax;
                }
                // The prototype cap is set to the target cap whether that raises or lowers it.
                if (p.MaxLevel != t.Max) p.MaxLevel = t.Max;
                TechState st;
                if (history.techStates != null && history.techStates.TryGetValue(p.ID, out st))
                {
                    bool ch = false;
                    if (st.maxLevel != t.Max) { st.maxLevel = t.Max; ch = true; }
                    // For example, a saved curLevel of 25 with a cap of 23 becomes 23.
                    if (st.curLevel > t.Max) { st.curLevel = t.Max; ch = true; }
                    // The dictionary entry is written only when one of the two fields actually
                    // changed.
                    if (ch) history.techStates[p.ID] = st;
                }
                // Each part of the summary is separated by "/": ID, Level, cap, the first recorded
                // hash and its level, the highest point value, the hash at Level and at the cap,
                // and the saved cur/max.
                report.Add(t.Name + ":id" + p.ID + "/Lv" + p.Level + "/max" + p.MaxLevel
                    + "/base" + BaseHash[p.ID] + "@L" + BaseLevel[p.ID]
                    + "/pts" + (Points.ContainsKey(p.ID) ? Points[p.ID] : -1)
                    + "/h" + p.GetHashNeeded(p.Level) + "->" + p.GetHashNeeded(t.Max)
                    + "/cur" + CurLevel(p.ID));
            }

            // 非目标科技：存档中的最大等级超过原版时，回退到原版最大等级。
            try
            {
                int repaired = 0;
                foreach (var p in LDB.techs.dataArray)
                {
                    if (p == null) continue;
                    bool managed = false;
                    // A tech is exempt only if both its name and its Level match a target, so
                    // same-named entries at other levels are still checked.
                    foreach (var t in Targets) if (t.Name == p.name && t.Tier == p.Level) { managed = true; break; }
                    if (managed) continue;
                    TechState st;
                    if (history.techStates == null || !history.techStates.TryGetValue(p.ID, out st)) continue;
                    // Only saved states whose max is above the prototype's MaxLevel are rewritten.
                    if (st.maxLevel <= p.MaxLevel) continue;
                    st.maxLevel = p.MaxLevel;
                    if (st.curLevel > p.MaxLevel) st.curLevel = p.MaxLevel;
                    history.techStates[p.ID] = st;
                    // Only the first 12 repairs are logged one by one, but every repair is counted
                    // for the summary.
                    if (repaired < 12) Plugin.Log.LogInfo("repair tech state: " + p.name + " id" + p.ID
                        + " max " + st.maxLevel + " cur " + st.curLevel);
                    repaired++;
                }
                if (repaired > 0) Plugin.Log.LogInfo("repair tech state: " + repaired + " techs clamped back to vanilla max");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("repair: " + ex.Message); }

            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo("tech: " + string.Join(" | ", report.ToArray()));
                DumpLevels("地面编队扩容");
                DumpLevels("太空编队扩容");
                DumpLevels("战斗无人机射速");
                DumpLevels("战斗无人机耐久");
            }
        }

        /// <summary>
        /// Returns "cur/max" from the saved state, or "?" when there is no history or no entry.
        /// </summary>
        private static string CurLevel(int id)
        {
            TechState st;
            if (GameMain.history != null && GameMain.history.techStates.TryGetValue(id, out st))
                return st.curLevel + "/" + st.maxLevel;
            return "?";
        }

        private static void DumpLevels(string name)
        {
            var p = Of(name);
            if (p == null) { Plugin.Log.LogInfo("levels " + name + ": NOTFOUND"); return; }
            var sb = new System.Text.StringBuilder();
            sb.Append("levels ").Append(name).Append(" id").Append(p.ID).Append(" max").Append(p.MaxLevel).Append(": ");
            // The range runs from Level (at least 1) to the cap, with at most 31 levels. For
            // example, Level 7 with cap 23 logs levels 7 to 23. If the cap is below the start,
            // only the header is logged.
            int from = System.Math.Max(1, p.Level);
            int to = System.Math.Min(p.MaxLevel, from + 30);
            for (int lv = from; lv <= to; lv++)
            {
                sb.Append(lv).Append("=").Append(p.GetHashNeeded(lv));
                if (lv != to) sb.Append(", ");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
