// Stand-in for the game's UI classes that VoidFleetCap patches: plain objects on the UnityEngine
// stand-in, with no rendering.
using System.Collections.Generic;
using UnityEngine;

public class UIButton : MonoBehaviour
{
    public int data;
}

public class UIMechaWindow : MonoBehaviour
{
    public UIButton[] fleetPageButtons;
    // 翻页按钮的模板
    public UIButton fleetPageButton;

    // Each page button is told the page it opens.
    public void _OnCreate()
    {
        for (int i = 0; i < fleetPageButtons.Length; i++) fleetPageButtons[i].data = i;
    }
}

public class UIZS_FleetEntry : MonoBehaviour
{
    public int fleetIndex;
    public int fleetProtoId;
    public UIZS_FleetPanel fleetPanel;
    public bool created, inited;

    public void _Create() { created = true; }

    public void _Init(GameData data)
    {
        if (!created) throw new System.InvalidOperationException("_Init before _Create");
        inited = true;
    }
}

public class UIZS_FleetPanel : MonoBehaviour
{
    public Mecha mecha;
    public List<UIZS_FleetEntry> gFleetEntries = new List<UIZS_FleetEntry>();
    public List<UIZS_FleetEntry> sFleetEntries = new List<UIZS_FleetEntry>();
    public UIZS_FleetEntry groundFleetEntry;
    public UIZS_FleetEntry SpaceFleetEntry;

    // Every row shows the fleet of its module at its index; rows past fleetCount show none.
    public void RefreshCompletely()
    {
        Refresh(gFleetEntries, mecha.groundCombatModule);
        Refresh(sFleetEntries, mecha.spaceCombatModule);
    }

    static void Refresh(List<UIZS_FleetEntry> rows, CombatModuleComponent module)
    {
        for (int i = 0; i < rows.Count; i++)
            rows[i].fleetProtoId = i < module.fleetCount ? module.moduleFleets[i].protoId : 0;
    }
}
