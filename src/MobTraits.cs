/*
 * Bit flags for a creature's traits; each value is a distinct power of two, so traits combine with
 * bitwise OR.
 */
using System;

namespace MorphMod
{
    /// <summary>Traits of a creature.</summary>
    [Flags]
    internal enum MobTraits
    {
        None = 0,
        Boss = 1,
        Flies = 2,
        CanLand = 4,
        Water = 8,
        Critter = 16,
        Fighter = 32,
        Elite = 64
    }
}
