/*
 * Checks each job of the plug-in against the one shared Host, in whatever order xUnit picks.
 * Because Awake ran once in the Host constructor, the patch and install lines are read back from
 * Log, and later effects are reached through Frames and the game's own methods on modules made by
 * NewMecha or directly. Several tests overwrite shared static state, such as the main player, tech
 * levels or the droplet pool, and later tests see those changes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DSP_Battle;
using HarmonyLib;
using VoidFleetCap;
using Xunit;

// One test for each thing the plug-in does, each through the game's methods and Update frames.
[Collection("game")]
public class Jobs
{
    readonly Host host;

    public Jobs(Host host) { this.host = host; }

    [Fact]
    public void AwakeAppliesEveryPatch()
    {
        // Log holds everything printed since the Host constructor, so these lines come from the
        // single Awake; each label must end a line, so a longer label sharing its start does not
        // count.
        string log = host.Log.ToString();
        foreach (string label in new[] { "GameTick/clamp", "Import", "Export", "Setup(Int32)", "Setup(PrefabDesc)",
            "UIMechaWindow._OnCreate/pageButtons", "TechProto.GetHashNeeded", "UIZS_FleetPanel.RefreshCompletely/entries" })
            Assert.Contains("patched " + label + Environment.NewLine, log);
        Assert.DoesNotContain("failed", log);
        // Awake is expected to report version 1.3.7 and 48 slots.
        Assert.Contains("1.3.7 installed, slots=48 ", log);
        // Harmony.GetPatchInfo lists the owner ids of all patches on a method; the plug-in's GUID
        // must be among them for both replenish methods.
        foreach (string m in new[] { "AutoReplenishAllFleets", "ReplenishFleet" })
            Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(typeof(CombatModuleComponent).GetMethod(m)).Owners);
    }

    [Fact]
    public void MechaModulesHold48Slots()
    {
        Mecha m = host.NewMecha();
        CombatModuleComponent g = m.groundCombatModule, s = m.spaceCombatModule;
        // The new mecha's modules grow to 48 slots; slot 47 carries the ground fleet with all six
        // fighters set to 5101, and space slot 30 lists three small 5102 then three large 5103,
        // the small-then-large order ModuleFleet.Create gives.
        Assert.Equal(48, g.moduleFleets.Length);
        Assert.Equal(48, s.moduleFleetPoses.Length);
        Assert.Equal(Host.GroundFleet, g.moduleFleets[47].protoId);
        Assert.All(g.moduleFleets[47].fighters, f => Assert.Equal(5101, f.itemId));
        Assert.Equal(new[] { 5102, 5102, 5102, 5103, 5103, 5103 }, s.moduleFleets[30].fighters.Select(f => f.itemId));
        // Slot 13 is expected to take slot 5's pose, 13 being 5 + 8, so poses are expected to
        // repeat in rings of eight.
        Assert.Equal(g.moduleFleetPoses[5], g.moduleFleetPoses[13]);

        // A load: new slots take the first slot that holds a fleet.
        var saved = new CombatModuleComponent();
        saved.Setup(0, GameMain.data);
        saved.moduleFleets[2] = ModuleFleet.Create(777);
        g.Import(Host.Save(saved));
        Assert.Equal(48, g.moduleFleets.Length);
        Assert.Equal(48, g.moduleFleetPoses.Length);
        Assert.Equal(777, g.moduleFleets[40].protoId);
        // Saving only reads the source, so the saved module keeps its eight slots.
        Assert.Equal(8, saved.moduleFleets.Length);
    }

    [Fact]
    public void CountsStayWithinTheArrays()
    {
        var c = new CombatModuleComponent();
        c.Setup(Host.GroundFleet, GameMain.data);
        // A count of 20 over eight-slot arrays; a GameTick on a multiple of 60 must bring it back
        // to 8, and ReplenishFleet(8), one past the last index, must not throw.
        c.fleetCount = 20;
        c.GameTick(60);
        Assert.Equal(8, c.fleetCount);
        c.ReplenishFleet(8);

        Mecha m = host.NewMecha();
        // Once this module is the main player's ground module, AutoReplenishAllFleets with a count
        // of 60 must grow it to 48 slots, cap the count at 48 and fill the first fighter of slot
        // 47.
        m.groundCombatModule = c;
        c.fleetCount = 60;
        c.AutoReplenishAllFleets();
        Assert.Equal(48, c.moduleFleets.Length);
        Assert.Equal(48, c.fleetCount);
        Assert.Equal(1, c.moduleFleets[47].fighters[0].count);
    }

    [Fact]
    public void PhantomGroundSlotsAreCut()
    {
        var e = new CombatModuleComponent { entityId = 42 };
        // With one fleet listed and a nonzero entity id set first, the module keeps one slot and
        // one pose instead of the eight Setup makes.
        e.Setup(new PrefabDesc { combatModuleFleetProtoIds = new[] { Host.GroundFleet } }, GameMain.data);
        Assert.Single(e.moduleFleets);
        Assert.Single(e.moduleFleetPoses);

        // Set up before it was an entity's: cut before Export writes it.
        var late = new CombatModuleComponent();
        late.Setup(new PrefabDesc { combatModuleFleetProtoIds = new[] { Host.GroundFleet } }, GameMain.data);
        Assert.Equal(8, late.moduleFleets.Length);
        late.entityId = 43;
        var loaded = new CombatModuleComponent();
        loaded.Import(Host.Save(late));
        Assert.Single(loaded.moduleFleets);
        Assert.Single(loaded.moduleFleetPoses);
    }

    [Fact]
    public void TechCapsRaised()
    {
        // After 120 more frames, the first four techs must have max 23, 23, 20 and 30 both in the
        // proto and in the saved state, and 1812's saved level of 35 is brought down to 30.
        host.Frames(120);
        int[] max = { 23, 23, 20, 30 };
        for (int i = 0; i < max.Length; i++)
        {
            TechProto p = LDB.techs.dataArray[i];
            Assert.Equal(max[i], p.MaxLevel);
            Assert.Equal(max[i], GameMain.history.techStates[p.ID].maxLevel);
        }
        Assert.Equal(30, GameMain.history.techStates[1812].curLevel);
        string log = host.Log.ToString();
        // Log covers every frame run in the process, so each line appearing once means it is
        // printed once however many frames pass.
        Assert.Single(Regex.Matches(log, @"\] tech: "));
        Assert.Single(Regex.Matches(log, @"\] levels 战斗无人机耐久 "));
    }

    [Fact]
    public void TargetTechsPricedByLevel()
    {
        host.Frames(60);
        TechProto[] t = LDB.techs.dataArray;
        // 1,000,000 x (12/20)^3 x 3600 / 20; 360,000 x (12/7)^2; the game's own 36,000 x 3.
        Assert.Equal(38880000, t[0].GetHashNeeded(12));
        // Tech 1802 has no ItemPoints and takes the square rule: 144/49 of 360,000 is
        // 1,057,959.18.
        Assert.Equal(1057959, t[1].GetHashNeeded(12));
        // Tech 1501 keeps TechProto's own rule: Level 1 and level 3 asked gives 2 levels over, so
        // 36,000 times 3.
        Assert.Equal(108000, t[4].GetHashNeeded(3));
    }

    [Fact]
    public void FleetCountFollowsTheTech()
    {
        Mecha m = host.NewMecha();
        // The expected counts fit 8 slots plus 2 per level above 7: level 12 gives 18 ground
        // fleets, and level 9 gives 12 space fleets.
        Host.SetLevel(1801, 12);
        Host.SetLevel(1802, 9);
        host.Frames(60);
        Assert.Equal(18, m.groundCombatModule.fleetCount);
        Assert.Equal(12, m.spaceCombatModule.fleetCount);
    }

    [Fact]
    public void PageButtonsCloned()
    {
        // The template button gets a parent, so the clones can be checked against it.
        var tpl = new UIButton();
        tpl.transform.parent = new UnityEngine.Transform();
        var w = new UIMechaWindow { fleetPageButton = tpl, fleetPageButtons = new[] { tpl, new UIButton(), new UIButton() } };
        UIButton[] old = w.fleetPageButtons;
        w._OnCreate();
        // Three buttons grow to 12: the first three stay the same objects, the nine new ones sit
        // under the template's parent, and no button appears twice.
        Assert.Equal(12, w.fleetPageButtons.Length);
        Assert.Equal(old, w.fleetPageButtons.Take(3));
        Assert.All(w.fleetPageButtons.Skip(3), b => Assert.Same(tpl.transform.parent, b.transform.parent));
        Assert.Equal(12, w.fleetPageButtons.Distinct().Count());
    }

    [Fact]
    public void FleetPanelRowsFollowTheCount()
    {
        Mecha m = host.NewMecha();
        m.groundCombatModule.fleetCount = 18;
        m.spaceCombatModule.fleetCount = 12;
        UIZS_FleetPanel p = Host.Panel(m);
        p.RefreshCompletely();
        // Both row lists reach 18, the larger of the two counts, even though the space module
        // counts only 12.
        Assert.Equal(18, p.gFleetEntries.Count);
        Assert.Equal(18, p.sFleetEntries.Count);
        // The last ground row must point at fleet index 17, hold the ground fleet proto that fills
        // the grown slots, know its panel, be created and inited, and share the template's parent.
        UIZS_FleetEntry row = p.gFleetEntries[17];
        Assert.Equal(17, row.fleetIndex);
        Assert.Equal(Host.GroundFleet, row.fleetProtoId);
        Assert.Same(p, row.fleetPanel);
        Assert.True(row.created && row.inited);
        Assert.Same(p.groundFleetEntry.transform.parent, row.transform.parent);
    }

    [Fact]
    public void DropletPoolGrows()
    {
        Droplet[] pool = Droplets.dropletPool;
        // The pool grows to 144 while keeping the old Droplet objects in their places; a new
        // droplet's dropletIndex is its position, and dropletArrayLength and warpRushCharge follow
        // the new size.
        Assert.Equal(144, pool.Length);
        Assert.Same(host.OldPool[4], pool[4]);
        Assert.Equal(100, pool[100].dropletIndex);
        Assert.Equal(144, Droplets.dropletArrayLength);
        Assert.Equal(144, Droplets.warpRushCharge.Count);

        // The guard before each tick grows a pool that shrank again.
        Droplets.dropletPool = host.OldPool;
        Droplets.GameData_GameTick(1);
        Assert.Equal(144, Droplets.dropletPool.Length);
    }
}
