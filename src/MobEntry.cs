/*
 * Plain data for one mob menu row; trait flags are tested bitwise.
 */
using UnityEngine;

namespace MorphMod
{
    // One row in the mob menu.
    internal class MobEntry
    {
        public GameObject Prefab;
        public string Name;
        public string Subtitle;
        public string SearchKey;
        public MobTraits Traits;
        public int AttackCount;
        public string AttackNames = "";
        public int MaxStars;
        public float BaseHealth;

        public bool IsBoss
        {
            get { return (Traits & MobTraits.Boss) != 0; }
        }

        /// <summary>
        /// Returns true if any bit of trait is set, so a combined mask passes on one match.
        /// </summary>
        public bool Has(MobTraits trait)
        {
            return (Traits & trait) != 0;
        }
    }
}
