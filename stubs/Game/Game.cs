// Stand-in for the game's own types (its Assembly-CSharp): not the game, only the members that
// VoidFleetCap names, each doing the plain vanilla work the plug-in's comments describe. The game's
// data (techs, history, the mecha, fighter ids) is laid by the host: example/ or tests/.
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Empty in this stub, and no stub method reads the gameData argument; the game's GameData holds
/// the loaded game's state.
/// </summary>
public class GameData { }

public class PrefabDesc
{
    // 实体战斗模组所载编队的 proto，一个编队一项
    public int[] combatModuleFleetProtoIds;
}

public static class GameMain
{
    public static Player mainPlayer;
    public static GameHistoryData history;
    public static GameData data;
}

public class Player
{
    public Mecha mecha;
}

public class Mecha
{
    public CombatModuleComponent groundCombatModule;
    public CombatModuleComponent spaceCombatModule;
}

public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
}

public struct TechState
{
    public int curLevel;
    public int maxLevel;
}

public class TechProto
{
    public int ID;
    public string name;
    public int Level;
    public int MaxLevel;
    public int[] ItemPoints;
    // 本级所需哈希
    public long HashNeeded;

    // Each level past the proto's own adds its hash once more.
    public long GetHashNeeded(int levelRequest)
    {
        int over = levelRequest - Level;
        return over > 0 ? HashNeeded * (over + 1) : HashNeeded;
    }
}

public class TechProtoSet
{
    public TechProto[] dataArray;
}

public static class LDB
{
    public static TechProtoSet techs;
}

/// <summary>
/// Only the three fighter id tables exist in this stub; the game's ItemProto is its full item
/// prototype, with many more members.
/// </summary>
public class ItemProto
{
    public static int[] kFighterGroundIds;
    public static int[] kFighterSpaceSmallIds;
    public static int[] kFighterSpaceLargeIds;
}

public struct Pose
{
    public float x, y, z;

    // 原版阵位：围绕机甲的一圈
    public static Pose Ring(int i, int n)
    {
        double a = 2 * Math.PI * i / n;
        return new Pose { x = (float)Math.Cos(a) * 10f, y = 2f, z = (float)Math.Sin(a) * 10f };
    }
}

public enum EFighterSize { Small, Large }

public struct ModuleFighter
{
    public int itemId;
    public int count;
    public EFighterSize size;
}

public struct ModuleFleet
{
    public const int FighterSlots = 6;

    public int protoId;
    // 已出击编队的实体 id，停靠时为 0
    public int fleetId;
    public ModuleFighter[] fighters;

    // An empty slot (protoId 0) has no fighter slots; a fleet has small ones, then large ones.
    public static ModuleFleet Create(int protoId)
    {
        ModuleFleet f = new ModuleFleet { protoId = protoId };
        if (protoId <= 0) return f;
        f.fighters = new ModuleFighter[FighterSlots];
        for (int i = 0; i < FighterSlots; i++)
            f.fighters[i].size = i < FighterSlots / 2 ? EFighterSize.Small : EFighterSize.Large;
        return f;
    }

    // index -1 sets every fighter slot.
    public void SetItemId(int index, int itemId)
    {
        for (int i = 0; i < fighters.Length; i++)
            if (index < 0 || index == i) fighters[i].itemId = itemId;
    }

    // index -1 sets every fighter slot of that size.
    public void SetItemId(int index, int itemId, EFighterSize size)
    {
        for (int i = 0; i < fighters.Length; i++)
            if (index < 0 ? fighters[i].size == size : index == i)
            {
                fighters[i].itemId = itemId;
                fighters[i].size = size;
            }
    }
}

public class CombatModuleComponent
{
    public const int VanillaSlots = 8;

    public int entityId;
    public bool isSpace;
    public int fleetCount;
    public ModuleFleet[] moduleFleets;
    public Pose[] moduleFleetPoses;

    // 机甲模组：原版八个槽位与阵位，0 号槽位装 fleetProtoId 的编队。数组须恰为八项。
    public void Setup(int fleetProtoId, GameData gameData)
    {
        if (moduleFleets == null) moduleFleets = new ModuleFleet[VanillaSlots];
        if (moduleFleetPoses == null) moduleFleetPoses = new Pose[VanillaSlots];
        for (int i = 0; i < VanillaSlots; i++)
        {
            moduleFleets[i] = ModuleFleet.Create(i == 0 ? fleetProtoId : 0);
            moduleFleetPoses[i] = Pose.Ring(i, VanillaSlots);
        }
        fleetCount = VanillaSlots;
    }

    // 实体模组：八个槽位，只装预制件所列的编队
    public void Setup(PrefabDesc desc, GameData gameData)
    {
        int[] ids = desc.combatModuleFleetProtoIds ?? new int[0];
        moduleFleets = new ModuleFleet[VanillaSlots];
        moduleFleetPoses = new Pose[VanillaSlots];
        for (int i = 0; i < VanillaSlots; i++)
        {
            if (i < ids.Length) moduleFleets[i] = ModuleFleet.Create(ids[i]);
            moduleFleetPoses[i] = Pose.Ring(i, VanillaSlots);
        }
        fleetCount = ids.Length;
    }

    // Every 60 ticks each docked fleet takes back one missing fighter.
    public void GameTick(long time)
    {
        if (time % 60 != 0) return;
        for (int i = 0; i < fleetCount; i++)
        {
            ModuleFighter[] fs = moduleFleets[i].fighters;
            if (fs == null || moduleFleets[i].fleetId != 0) continue;
            for (int j = 0; j < fs.Length; j++)
                if (fs[j].itemId > 0 && fs[j].count == 0) { fs[j].count = 1; break; }
        }
    }

    public void AutoReplenishAllFleets()
    {
        for (int i = 0; i < fleetCount; i++) ReplenishFleet(i);
    }

    // Fills every fighter slot of the fleet that has an item set.
    public void ReplenishFleet(int fleetIndex)
    {
        ModuleFighter[] fs = moduleFleets[fleetIndex].fighters;
        if (fs == null) return;
        for (int j = 0; j < fs.Length; j++)
            if (fs[j].itemId > 0) fs[j].count = 1;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(fleetCount);
        w.Write(moduleFleets.Length);
        foreach (ModuleFleet f in moduleFleets)
        {
            w.Write(f.protoId);
            w.Write(f.fleetId);
            w.Write(f.fighters != null ? f.fighters.Length : -1);
            if (f.fighters != null)
                foreach (ModuleFighter x in f.fighters)
                {
                    w.Write(x.itemId);
                    w.Write(x.count);
                    w.Write((int)x.size);
                }
        }
        w.Write(moduleFleetPoses.Length);
        foreach (Pose p in moduleFleetPoses)
        {
            w.Write(p.x);
            w.Write(p.y);
            w.Write(p.z);
        }
    }

    public void Import(BinaryReader r)
    {
        fleetCount = r.ReadInt32();
        moduleFleets = new ModuleFleet[r.ReadInt32()];
        for (int i = 0; i < moduleFleets.Length; i++)
        {
            moduleFleets[i].protoId = r.ReadInt32();
            moduleFleets[i].fleetId = r.ReadInt32();
            int n = r.ReadInt32();
            if (n < 0) continue;
            ModuleFighter[] fs = new ModuleFighter[n];
            for (int j = 0; j < n; j++)
            {
                fs[j].itemId = r.ReadInt32();
                fs[j].count = r.ReadInt32();
                fs[j].size = (EFighterSize)r.ReadInt32();
            }
            moduleFleets[i].fighters = fs;
        }
        moduleFleetPoses = new Pose[r.ReadInt32()];
        for (int i = 0; i < moduleFleetPoses.Length; i++)
            moduleFleetPoses[i] = new Pose { x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle() };
    }
}
