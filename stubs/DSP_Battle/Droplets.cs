// A small working replacement of the companion mod DSP_Battle: its droplet pool, built as an
// assembly of that name, since VoidFleetCap finds the mod by it. Not the mod itself.
using System.Collections.Generic;

namespace DSP_Battle
{
    public class Droplet
    {
        public int dropletIndex;
        public long lastTick;

        public Droplet(int index) { dropletIndex = index; }

        public void Update(long time) { lastTick = time; }
    }

    public static class Droplets
    {
        public const int MaxCharge = 100;

        public static Droplet[] dropletPool = NewPool(5);
        public static int dropletArrayLength = dropletPool.Length;
        // 每个水滴的跃迁冲刺充能
        public static List<int> warpRushCharge = new List<int>(new int[dropletArrayLength]);

        static Droplet[] NewPool(int n)
        {
            Droplet[] pool = new Droplet[n];
            for (int i = 0; i < n; i++) pool[i] = new Droplet(i);
            return pool;
        }

        // Ticks every droplet in use and charges its warp rush.
        public static void GameData_GameTick(long time)
        {
            for (int i = 0; i < dropletArrayLength; i++)
            {
                dropletPool[i].Update(time);
                if (warpRushCharge[i] < MaxCharge) warpRushCharge[i]++;
            }
        }
    }
}
