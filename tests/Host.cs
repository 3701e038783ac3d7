/*
 * Builds the one host that every test class in the "game" collection receives. Its constructor
 * lays the techs, saved tech states and fighter ids, sends Console output to Log, keeps the
 * droplet pool from before Awake, and then calls the plug-in's private Awake once. After that,
 * tests reach the plug-in only through Frames, which calls Update, and through the game's own
 * methods. NewMecha, SetLevel, Save and Panel rebuild the static game state a test needs, so tests
 * sharing this instance overwrite GameMain.mainPlayer and the tech states in turn.
 */
using System;
using System.IO;
using System.Reflection;
using VoidFleetCap;
using Xunit;

/// <summary>
/// Binds Host to the collection named "game": every class marked with that collection gets the same
/// Host instance, and none of their tests run in parallel.
/// </summary>
[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection : ICollectionFixture<Host> { }

// Does the host's part once a process, since the plug-in patches once and keeps static state.
public class Host
{
    public const int GroundFleet = 5201, SpaceFleet = 5211;
    /// <summary>
    /// Collects every Console line written after the constructor's SetOut, including lines printed
    /// during Awake and later Updates, for tests to search.
    /// </summary>
    public readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// The droplet pool as it was just before Awake, kept so tests can compare its entries and put
    /// the old pool back.
    /// </summary>
    public readonly DSP_Battle.Droplet[] OldPool;
    readonly Plugin plugin = new Plugin();

    public Host()
    {
        LDB.techs = new TechProtoSet
        {
            dataArray = new[]
            {
                new TechProto { ID = 1801, name = "地面编队扩容", Level = 7, MaxLevel = 7, HashNeeded = 360000, ItemPoints = new[] { 20 } },
                new TechProto { ID = 1802, name = "太空编队扩容", Level = 7, MaxLevel = 7, HashNeeded = 360000 },
                new TechProto { ID = 1811, name = "战斗无人机射速", Level = 5, MaxLevel = 6, HashNeeded = 120000 },
                new TechProto { ID = 1812, name = "战斗无人机耐久", Level = 5, MaxLevel = 6, HashNeeded = 120000, ItemPoints = new[] { 36000 } },
                new TechProto { ID = 1501, name = "能量护盾", Level = 1, MaxLevel = 5, HashNeeded = 36000 },
            }
        };
        GameMain.history = new GameHistoryData();
        // Every tech starts saved at its proto's MaxLevel; 1812 is then given curLevel 35 over a
        // saved max of 6, and 1501 a saved 8 of 9, above its proto's MaxLevel of 5.
        foreach (TechProto t in LDB.techs.dataArray)
            GameMain.history.techStates[t.ID] = new TechState { curLevel = t.MaxLevel, maxLevel = t.MaxLevel };
        GameMain.history.techStates[1812] = new TechState { curLevel = 35, maxLevel = 6 };
        GameMain.history.techStates[1501] = new TechState { curLevel = 8, maxLevel = 9 };
        GameMain.data = new GameData();
        ItemProto.kFighterGroundIds = new[] { 5101 };
        ItemProto.kFighterSpaceSmallIds = new[] { 5102 };
        ItemProto.kFighterSpaceLargeIds = new[] { 5103 };
        // Redirected before Awake, so whatever Awake prints lands in Log.
        Console.SetOut(Log);
        // DSP_Battle is loaded before Awake here; example/ loads it after.
        OldPool = DSP_Battle.Droplets.dropletPool;
        Call("Awake");
    }

    public void Frames(int n)
    {
        // Each call is one Update frame; no GameTick or droplet tick runs here.
        for (int i = 0; i < n; i++) Call("Update");
    }

    void Call(string method)
    {
        typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    // A new main player's mecha, its modules set up by the game.
    public Mecha NewMecha()
    {
        var m = new Mecha
        {
            groundCombatModule = new CombatModuleComponent(),
            spaceCombatModule = new CombatModuleComponent { isSpace = true }
        };
        // Replaces the main player, so only the newest mecha is reachable through
        // GameMain.mainPlayer.
        GameMain.mainPlayer = new Player { mecha = m };
        m.groundCombatModule.Setup(GroundFleet, GameMain.data);
        m.spaceCombatModule.Setup(SpaceFleet, GameMain.data);
        return m;
    }

    public static void SetLevel(int techId, int level)
    {
        // The saved maxLevel is always 23, whatever level is given.
        GameMain.history.techStates[techId] = new TechState { curLevel = level, maxLevel = 23 };
    }

    // Export as the game saves, read back as it loads.
    public static BinaryReader Save(CombatModuleComponent c)
    {
        var s = new MemoryStream();
        c.Export(new BinaryWriter(s));
        s.Position = 0;
        return new BinaryReader(s);
    }

    public static UIZS_FleetPanel Panel(Mecha m)
    {
        // Both template entries share one new parent transform, so rows made from them can be
        // checked to sit under that parent.
        var parent = new UnityEngine.Transform();
        var p = new UIZS_FleetPanel { mecha = m, groundFleetEntry = new UIZS_FleetEntry(), SpaceFleetEntry = new UIZS_FleetEntry() };
        p.groundFleetEntry.transform.parent = parent;
        p.SpaceFleetEntry.transform.parent = parent;
        return p;
    }
}
