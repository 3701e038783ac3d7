/*
 * Checks the narrower rules behind each job, one path per test, on the same shared Host as Jobs.
 * Each test first runs Frames or NewMecha where the rule needs the plug-in's Update or a fresh
 * main player. It then drives a single edge case: levels at, below and past the cap, a non-target
 * tech, launched fleets, modules with and without an entity id, trimming refused, surplus panel
 * rows, or a pool already grown.
 */
using System.Linq;
using DSP_Battle;
using Xunit;

// The rules the jobs rest on, one test a path.
[Collection("game")]
public class Rules
{
    readonly Host host;

    public Rules(Host host) { this.host = host; }

    [Fact]
    public void Hash_BaseLevelClampAndFloor()
    {
        host.Frames(60);
        TechProto g = LDB.techs.dataArray[0], durability = LDB.techs.dataArray[3];
        // At the base level 7, and below it, the base 360,000 is given; anything past 23 costs the
        // same as 23.
        Assert.Equal(360000, g.GetHashNeeded(7));
        Assert.Equal(360000, g.GetHashNeeded(3));
        Assert.Equal(g.GetHashNeeded(23), g.GetHashNeeded(40));
        // 1,000,000 x (6/20)^3 x 3600 / 36,000 is below the base.
        Assert.Equal(120000, durability.GetHashNeeded(6));
    }

    [Fact]
    public void Tech_NonTargetSavedMaxSetBack()
    {
        host.Frames(60);
        // Tech 1501 was saved as 8 of 9 though its proto allows 5; both values must be set back to
        // 5.
        Assert.Equal(5, GameMain.history.techStates[1501].maxLevel);
        Assert.Equal(5, GameMain.history.techStates[1501].curLevel);
    }

    [Fact]
    public void Sync_KeepsLaunchedFleetsAndVanillaRange()
    {
        Mecha m = host.NewMecha();
        CombatModuleComponent g = m.groundCombatModule;
        // Level 12 gives 18 fleets; slot 15 is then marked launched with fleetId 3, and dropping
        // to level 10, worth 14, must keep the count at 18 while that fleet is out.
        Host.SetLevel(1801, 12);
        host.Frames(60);
        g.moduleFleets[15].fleetId = 3;
        Host.SetLevel(1801, 10);
        host.Frames(60);
        Assert.Equal(18, g.fleetCount);
        // Once slot 15 docks again, the count may fall to 14.
        g.moduleFleets[15].fleetId = 0;
        host.Frames(60);
        Assert.Equal(14, g.fleetCount);

        // At level 7, a count of 3 lies inside the vanilla eight and must be left alone.
        Host.SetLevel(1801, 7);
        g.fleetCount = 3;
        host.Frames(60);
        Assert.Equal(3, g.fleetCount);
    }

    [Fact]
    public void Shrink_OnlyModulesWithoutEntity()
    {
        // Each module comes with 48-slot arrays before Setup: with entity id 0 they shrink to the
        // vanilla 8, and with entity id 5 they are kept.
        host.NewMecha();
        foreach (int entity in new[] { 0, 5 })
        {
            var c = new CombatModuleComponent { entityId = entity };
            c.moduleFleets = new ModuleFleet[48];
            c.moduleFleetPoses = new Pose[48];
            c.Setup(Host.GroundFleet, GameMain.data);
            Assert.Equal(entity > 0 ? 48 : 8, c.moduleFleets.Length);
            Assert.Equal(entity > 0 ? 48 : 8, c.moduleFleetPoses.Length);
        }
    }

    [Fact]
    public void Phantom_TrimRefusedForOtherModules()
    {
        var launched = new CombatModuleComponent();
        launched.Setup(new PrefabDesc { combatModuleFleetProtoIds = new[] { Host.GroundFleet } }, GameMain.data);
        // Slot 3 is launched, which must stop the ground module's trim; the space module with
        // entity 44 must not be trimmed either, so both keep eight slots after a save.
        launched.moduleFleets[3].fleetId = 9;
        var space = new CombatModuleComponent { entityId = 44, isSpace = true };
        space.Setup(new PrefabDesc { combatModuleFleetProtoIds = new[] { Host.SpaceFleet } }, GameMain.data);
        launched.entityId = 43;
        foreach (CombatModuleComponent c in new[] { launched, space })
        {
            Host.Save(c);
            Assert.Equal(8, c.moduleFleets.Length);
        }
    }

    [Fact]
    public void Panel_SurplusRowsRemovedAndDestroyed()
    {
        Mecha m = host.NewMecha();
        m.groundCombatModule.fleetCount = 10;
        UIZS_FleetPanel p = Host.Panel(m);
        p.RefreshCompletely();
        // Row 3 must stay the same object after the counts fall to 2, while space row 9, dropped
        // as surplus, must have its GameObject destroyed, which then compares equal to null.
        UIZS_FleetEntry keep = p.gFleetEntries[3], gone = p.sFleetEntries[9];
        m.groundCombatModule.fleetCount = 2;
        m.spaceCombatModule.fleetCount = 2;
        p.RefreshCompletely();
        Assert.Equal(4, p.gFleetEntries.Count);
        Assert.Equal(4, p.sFleetEntries.Count);
        Assert.Same(keep, p.gFleetEntries[3]);
        Assert.True(gone.gameObject == null);
    }

    [Fact]
    public void Droplets_PoolAt144LeftAlone()
    {
        // The first tick may still grow the pool; the second must find it at 144 and keep the same
        // array.
        Droplets.GameData_GameTick(2);
        Droplet[] pool = Droplets.dropletPool;
        Droplets.GameData_GameTick(3);
        Assert.Same(pool, Droplets.dropletPool);
        Assert.Equal(144, Droplets.warpRushCharge.Count);
    }
}
