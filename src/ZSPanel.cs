/*
 * Resizes one of a fleet panel's entry lists, read by reflection, to a wanted count. Surplus rows
 * are removed from the end and destroyed, and missing rows are cloned from the panel's template
 * entry beside it and set up for their index.
 */
using System;
using System.Reflection;

namespace VoidFleetCap
{
    internal static partial class ZSPanel
    {
        static void FillOne(UIZS_FleetPanel p, FieldInfo fl, FieldInfo ft, CombatModuleComponent mod, int want)
        {
            // A missing field or module leaves the panel unchanged.
            if (fl == null || ft == null || mod == null) return;
            System.Collections.IList list = fl.GetValue(p) as System.Collections.IList;
            UIZS_FleetEntry tpl = ft.GetValue(p) as UIZS_FleetEntry;
            if (list == null || tpl == null) return;
            // Trimming from the end keeps the remaining rows at their indexes: with 8 rows and
            // want 5, indexes 7, 6 and 5 go.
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
                if (e == null) break;
                // _Create must precede _Init. An _Init failure is swallowed so the row is still
                // added.
                e._Create();
                e.fleetIndex = i;
                // An index beyond moduleFleets gets proto id 0.
                e.fleetProtoId = i < mod.moduleFleets.Length ? mod.moduleFleets[i].protoId : 0;
                e.fleetPanel = p;
                try { e._Init(GameMain.data); } catch (Exception) { }
                list.Add(e);
                added++;
            }
            // Only additions are logged; removals stay silent.
            if (added > 0) Plugin.Log.LogInfo(fl.Name + " entries: +" + added + " -> " + list.Count);
        }
    }
}
