// The start: does the host's part and no more. It lays the game's data as a loaded game has it,
// creates the plug-in and calls Awake as BepInEx does, loads DSP_Battle as a later plug-in would,
// drives the game's methods and Unity's Update frames, then reads a summary back from the game.
// Usage: dotnet run --project example -- [ground fleet tech level] [space fleet tech level]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using VoidFleetCap;

static class Program
{
    /// <summary>
    /// Fleet proto ids handed to Setup: 5201 for the mecha's ground module and the entity module,
    /// 5211 for the space module.
    /// </summary>
    const int GroundFleet = 5201, SpaceFleet = 5211;

    static int Main(string[] args)
    {
        // Tech levels for 1801 and 1802 come from the first two arguments and default to 12 and 9;
        // int.Parse throws on text that is not a whole number, which ends the run.
        int ground = args.Length > 0 ? int.Parse(args[0]) : 12;
        int space = args.Length > 1 ? int.Parse(args[1]) : 9;
        // The game data is laid before the plug-in is created, so whatever Awake reads from LDB,
        // the history or the fighter id tables is already in place.
        LayGame(ground, space);

        // BepInEx's part: create the plug-in and call its private Awake.
        var plugin = new Plugin();
        // Awake is called before any combat module is set up, so every Setup below runs after
        // whatever Awake has put in place.
        Call(plugin, "Awake");
        // Assembly.Load by name throws if the DSP_Battle assembly cannot be found.
        Assembly.Load("DSP_Battle");

        // The game's part.
        Mecha mecha = GameMain.mainPlayer.mecha;
        // Both mecha modules are set up as a new game would, each given only the fleet proto for
        // its first slot.
        mecha.groundCombatModule.Setup(GroundFleet, GameMain.data);
        mecha.spaceCombatModule.Setup(SpaceFleet, GameMain.data);
        // The entity id is set before Setup, and the prefab lists one ground fleet, so this module
        // is an entity's module with a single fleet rather than a mecha's.
        var entity = new CombatModuleComponent { entityId = 42 };
        entity.Setup(new PrefabDesc { combatModuleFleetProtoIds = new[] { GroundFleet } }, GameMain.data);
        // Export followed by Import through one MemoryStream acts as a save and load of the ground
        // module; Position goes back to 0 so the reader starts at the first value written.
        var save = new MemoryStream();
        mecha.groundCombatModule.Export(new BinaryWriter(save));
        save.Position = 0;
        mecha.groundCombatModule.Import(new BinaryReader(save));

        CombatModuleComponent[] modules = { mecha.groundCombatModule, mecha.spaceCombatModule, entity };
        // Each frame runs the plug-in's Update first, then every module's GameTick, then the
        // droplet tick. GameTick acts only on multiples of 60, so frames 60 and 120 each give one
        // missing fighter back to every docked fleet.
        for (int frame = 1; frame <= 120; frame++)
        {
            Call(plugin, "Update");
            foreach (var c in modules) c.GameTick(frame);
            Droplets(frame);
        }
        // After the loop each module refills every fighter slot that has an item set, a path
        // separate from GameTick.
        foreach (var c in modules) c.AutoReplenishAllFleets();

        // The single fleetPageButton is also the first of three page buttons, so the window starts
        // with three, and the printed count shows whether _OnCreate added more.
        var window = new UIMechaWindow { fleetPageButton = new UIButton() };
        window.fleetPageButtons = new[] { window.fleetPageButton, new UIButton(), new UIButton() };
        window._OnCreate();

        // The panel needs the mecha and both template entries before RefreshCompletely; the row
        // counts printed below are read from gFleetEntries and sFleetEntries after this call.
        var panel = new UIZS_FleetPanel
        {
            mecha = mecha, groundFleetEntry = new UIZS_FleetEntry(), SpaceFleetEntry = new UIZS_FleetEntry()
        };
        panel.RefreshCompletely();

        Console.WriteLine();
        Console.WriteLine("== summary (ground tech Lv" + ground + ", space tech Lv" + space + ")");
        Module("mecha ground", mecha.groundCombatModule);
        Module("mecha space", mecha.spaceCombatModule);
        Module("entity ground", entity);
        // For each tech, the line shows the proto's Level and MaxLevel beside the saved curLevel
        // and maxLevel, then GetHashNeeded at the proto's Level, five levels past it, and at
        // MaxLevel.
        foreach (TechProto t in LDB.techs.dataArray)
            Console.WriteLine("tech " + t.name + " Lv" + t.Level + " max " + t.MaxLevel + " saved "
                + GameMain.history.techStates[t.ID].curLevel + "/" + GameMain.history.techStates[t.ID].maxLevel
                + " hash " + string.Join(" ", new[] { t.Level, t.Level + 5, t.MaxLevel }.Select(l => "L" + l + "=" + t.GetHashNeeded(l))));
        Console.WriteLine("page buttons: " + window.fleetPageButtons.Length);
        Console.WriteLine("panel rows: ground " + panel.gFleetEntries.Count + ", space " + panel.sFleetEntries.Count);
        Console.WriteLine("dropletPool: " + PoolLength());
        return 0;
    }

    /// <summary>
    /// Fills the static game data a loaded game would have; it must run before anything reads
    /// LDB.techs, GameMain or ItemProto.
    /// </summary>
    static void LayGame(int ground, int space)
    {
        LDB.techs = new TechProtoSet
        {
            dataArray = new[]
            {
                new TechProto { ID = 1801, name = "地面编队扩容", Level = 7, MaxLevel = 7, HashNeeded = 360000, ItemPoints = new[] { 20, 20, 20, 20 } },
                new TechProto { ID = 1802, name = "太空编队扩容", Level = 7, MaxLevel = 7, HashNeeded = 360000 },
                new TechProto { ID = 1811, name = "战斗无人机射速", Level = 5, MaxLevel = 6, HashNeeded = 120000, ItemPoints = new[] { 10, 12 } },
                new TechProto { ID = 1812, name = "战斗无人机耐久", Level = 5, MaxLevel = 6, HashNeeded = 120000 },
                new TechProto { ID = 1501, name = "能量护盾", Level = 1, MaxLevel = 5, HashNeeded = 36000 },
            }
        };
        GameMain.history = new GameHistoryData();
        // The saved states take 1801 and 1802 from the arguments with maxLevel 7, keep 1811 at its
        // max of 6 and 1812 one below it, and give 1501 a saved 8 of 9, above its proto's MaxLevel
        // of 5.
        GameMain.history.techStates[1801] = new TechState { curLevel = ground, maxLevel = 7 };
        GameMain.history.techStates[1802] = new TechState { curLevel = space, maxLevel = 7 };
        GameMain.history.techStates[1811] = new TechState { curLevel = 6, maxLevel = 6 };
        GameMain.history.techStates[1812] = new TechState { curLevel = 5, maxLevel = 6 };
        GameMain.history.techStates[1501] = new TechState { curLevel = 8, maxLevel = 9 };
        GameMain.data = new GameData();
        GameMain.mainPlayer = new Player
        {
            mecha = new Mecha
            {
                groundCombatModule = new CombatModuleComponent(),
                spaceCombatModule = new CombatModuleComponent { isSpace = true }
            }
        };
        // One fighter item id per kind: 5101 for ground fighters, 5102 for small space fighters,
        // 5103 for large space fighters.
        ItemProto.kFighterGroundIds = new[] { 5101 };
        ItemProto.kFighterSpaceSmallIds = new[] { 5102 };
        ItemProto.kFighterSpaceLargeIds = new[] { 5103 };
    }

    // Kept apart from Main, so DSP_Battle is loaded only where Main asks for it.
    static void Droplets(long frame) { DSP_Battle.Droplets.GameData_GameTick(frame); }
    static int PoolLength() { return DSP_Battle.Droplets.dropletPool.Length; }

    /// <summary>
    /// Calls a non-public instance method by name with no arguments, the way the plug-in's private
    /// Awake and Update are reached; a name not found gives null from GetMethod, and the call then
    /// throws.
    /// </summary>
    static void Call(object o, string method)
    {
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
    }

    /// <summary>
    /// Prints fleetCount beside the lengths of both arrays, so a count larger than the arrays
    /// stands out.
    /// </summary>
    static void Module(string tag, CombatModuleComponent c)
    {
        Console.WriteLine(tag + ": fleetCount " + c.fleetCount + ", fleets " + c.moduleFleets.Length
            + ", poses " + c.moduleFleetPoses.Length);
    }
}
