/*
 * Stand-in for the TrueFinalAscent add-on, which cannot be had here. Its spore cloud asks Sleeper
 * for the zombie template to spawn: Sleeper searches once, keeps the first mushroom zombie that
 * lies outside any scene as the seed, and returns the seed (null when there was none).
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TrueFinalAscent
{
    public static class FinalAscentSporeCloud
    {
        private static bool _searched;
        private static GameObject _seed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Sleeper()
        {
            if (!_searched)
            {
                _searched = true;
                _seed = Array.Find(Resources.FindObjectsOfTypeAll<MushroomZombie>(), zombie => !zombie.gameObject.scene.IsValid())?.gameObject;
            }
            return _seed;
        }
    }
}
