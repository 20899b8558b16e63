// Stand-in for DunGen (the game's interior generator; it can't be had here): the runtime dungeon and its
// generator's frame budget.
using UnityEngine;

namespace DunGen
{
    public class DungeonGenerator
    {
        public float MaxAsyncFrameMilliseconds = 10f;
        public int Seed;
        public bool IsGenerating { get; private set; }

        /// <summary>The stand-in's interior is the moon scene itself, so generating only takes the seed.</summary>
        public void Generate(int seed)
        {
            Seed = seed;
            IsGenerating = false;
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}
