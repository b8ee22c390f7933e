/*
 * Static lookup table that maps each BattleTactic to a TacticData. A TacticData holds one
 * TroopBehavior for each fighting category (infantry, cavalry, skirmisher) plus a text
 * description. Each behaviour has an attack intensity, which runs from 0 to 1 in this table. It
 * also has defend, retreat and skirmish flags and two multipliers, where 1.0 leaves a value
 * unchanged. Both types are structs, so reading an entry yields a copy. To change a tactic, assign
 * a whole new TacticData to its key. Siege and other NonCombat troops have no slot here.
 */
using UnityEngine;
using System.Collections.Generic;
using static ArmySystem.TacticComposition;

namespace ArmySystem
{
    public static class TacticComposition
    {
        /// <summary>
        /// A tactic missing from this dictionary makes the indexer throw KeyNotFoundException. Hold
        /// is the all-neutral entry: zero attack, no flags, multipliers 1.0. The only attack
        /// multipliers above 1 are cavalry under CavalryCharge (1.2) and HammerAndAnvil (1.1).
        /// Damage multipliers go as low as 0.4 for ShieldWall infantry and up to 1.2 under
        /// AllOutAttack and FullRetreat. Retreat is flagged for infantry and cavalry in
        /// SkirmishAndRetreat, and for all three categories in OrderedRetreat and FullRetreat.
        /// </summary>
        public static Dictionary<BattleTactic, TacticData> tacticCompositions = new Dictionary<BattleTactic, TacticData>
        {
            {
                BattleTactic.SkirmishFocus, new TacticData
                {
                    // Combat troops hold position
                    infantry = new TroopBehavior(attack: 0f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    cavalry = new TroopBehavior(attack: 0f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    skirmisher = new TroopBehavior(attack: 1f, defend: false, retreat: false, skirmish: true, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Skirmishers engage while main forces hold"
                }
            },
            {
                BattleTactic.InfantryAssault, new TacticData
                {
                    infantry = new TroopBehavior(attack: 1f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    cavalry = new TroopBehavior(attack: 0.3f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    skirmisher = new TroopBehavior(attack: 0.5f, defend: false, retreat: false, skirmish: true, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Infantry leads assault with support"
                }
            },
            {
                BattleTactic.CavalryCharge, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0.5f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    cavalry = new TroopBehavior(attack: 1f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.2f),
                    skirmisher = new TroopBehavior(attack: 0.3f, defend: false, retreat: false, skirmish: true, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Cavalry charges with infantry following"
                }
            },
            {
                BattleTactic.AllOutAttack, new TacticData
                {
                    infantry = new TroopBehavior(attack: 1f, defend: false, retreat: false, skirmish: false, damageMod: 1.2f, attackMod: 1.0f),
                    cavalry = new TroopBehavior(attack: 1f, defend: false, retreat: false, skirmish: false, damageMod: 1.2f, attackMod: 1.0f),
                    skirmisher = new TroopBehavior(attack: 1f, defend: false, retreat: false, skirmish: true, damageMod: 1.2f, attackMod: 1.0f),
                    description = "All forces attack aggressively"
                }
            },
            {
                BattleTactic.DefensiveLine, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0f, defend: true, retreat: false, skirmish: false, damageMod: 0.6f, attackMod: 0.8f),
                    cavalry = new TroopBehavior(attack: 0f, defend: true, retreat: false, skirmish: false, damageMod: 0.7f, attackMod: 0.8f),
                    skirmisher = new TroopBehavior(attack: 0.3f, defend: true, retreat: false, skirmish: true, damageMod: 0.8f, attackMod: 0.8f),
                    description = "Form defensive positions"
                }
            },
            {
                BattleTactic.SkirmishAndRetreat, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: false, damageMod: 1.0f, attackMod: 0.5f),
                    cavalry = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: false, damageMod: 1.0f, attackMod: 0.5f),
                    skirmisher = new TroopBehavior(attack: 0.7f, defend: false, retreat: false, skirmish: true, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Skirmishers cover while army prepares retreat"
                }
            },
            {
                BattleTactic.ShieldWall, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0.2f, defend: true, retreat: false, skirmish: false, damageMod: 0.4f, attackMod: 0.7f),
                    cavalry = new TroopBehavior(attack: 0f, defend: true, retreat: false, skirmish: false, damageMod: 0.8f, attackMod: 0.8f),
                    skirmisher = new TroopBehavior(attack: 0.5f, defend: false, retreat: false, skirmish: true, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Infantry forms shield wall"
                }
            },
            {
                BattleTactic.HammerAndAnvil, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0.3f, defend: true, retreat: false, skirmish: false, damageMod: 0.7f, attackMod: 0.9f),
                    cavalry = new TroopBehavior(attack: 0.8f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.1f),
                    skirmisher = new TroopBehavior(attack: 0.6f, defend: false, retreat: false, skirmish: true, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Infantry holds while cavalry flanks"
                }
            },
            {
                BattleTactic.FeintedRetreat, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0.4f, defend: false, retreat: false, skirmish: true, damageMod: 0.8f, attackMod: 0.9f),
                    cavalry = new TroopBehavior(attack: 0f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    skirmisher = new TroopBehavior(attack: 0.8f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    description = "Feint retreat to draw enemy in"
                }
            },
            {
                BattleTactic.OrderedRetreat, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: false, damageMod: 0.8f, attackMod: 0.5f),
                    cavalry = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: false, damageMod: 0.8f, attackMod: 0.5f),
                    skirmisher = new TroopBehavior(attack: 0.5f, defend: false, retreat: true, skirmish: true, damageMod: 1.0f, attackMod: 0.8f),
                    description = "Organized withdrawal with skirmisher cover"
                }
            },
            {
                BattleTactic.FullRetreat, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: false, damageMod: 1.2f, attackMod: 0.3f),
                    cavalry = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: false, damageMod: 1.2f, attackMod: 0.3f),
                    skirmisher = new TroopBehavior(attack: 0f, defend: false, retreat: true, skirmish: true, damageMod: 1.2f, attackMod: 0.3f),
                    description = "All forces retreat immediately"
                }
            },
            {
                BattleTactic.Hold, new TacticData
                {
                    infantry = new TroopBehavior(attack: 0f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    cavalry = new TroopBehavior(attack: 0f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    skirmisher = new TroopBehavior(attack: 0f, defend: false, retreat: false, skirmish: false, damageMod: 1.0f, attackMod: 1.0f),
                    description = "All forces hold position"
                }
            }
        };

        /// <summary>
        /// Per-category orders under one tactic; a plain value type, so copies do not share
        /// changes.
        /// </summary>
        public struct TroopBehavior
        {
            /// <summary>
            /// 0 marks a category that does not attack under the tactic; 1 is full commitment, and
            /// fractions such as 0.3 mark supporting roles.
            /// </summary>
            public float attackIntensity;
            public bool isDefending;
            public bool isRetreating;
            public bool isSkirmishing;
            /// <summary>
            /// Multiplier on damage; 1.0 is neutral, and values like 0.6 and 0.4 appear only on
            /// defensive entries.
            /// </summary>
            public float damageModifier;
            /// <summary>
            /// Multiplier on attack; 1.0 is neutral, and retreat entries drop to 0.5 or 0.3.
            /// </summary>
            public float attackModifier;

            /// <summary>
            /// The argument order is attack, defend, retreat, skirmish, damageMod, attackMod. The
            /// last two are both floats, so swapping them positionally would still compile; the
            /// table uses named arguments to avoid that.
            /// </summary>
            public TroopBehavior(float attack, bool defend, bool retreat, bool skirmish, float damageMod, float attackMod)
            {
                attackIntensity = attack;
                isDefending = defend;
                isRetreating = retreat;
                isSkirmishing = skirmish;
                damageModifier = damageMod;
                attackModifier = attackMod;
            }
        }

        /// <summary>
        /// One behaviour for each fighting category; troops are matched to a slot through their
        /// TroopCategory.
        /// </summary>
        public struct TacticData
        {
            public TroopBehavior infantry;
            public TroopBehavior cavalry;
            public TroopBehavior skirmisher;
            public string description;
        }
    }
}
