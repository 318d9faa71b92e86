/*
 * Stand-in for the Zombie Crisis add-on, which cannot be had here. The host loads it some time
 * after the plugin. It counts every living mushroom zombie as part of its crisis.
 */
using System.Runtime.CompilerServices;

namespace ZombieCrisis
{
    public class ZombieCrisisPlugin
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsCrisisZombie(MushroomZombie zombie) => zombie && zombie._currentState != MushroomZombie.State.Dead;
    }
}
