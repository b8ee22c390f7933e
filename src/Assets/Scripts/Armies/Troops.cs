/*
 * Holds the serializable record of one soldier. Initialize sets a name, base combat stats and
 * horse needs from the TroopType, rolls a possible trait, then calls RecalculateStats. That method
 * derives defense and attack from the base values, rank and the parent army's supply multiplier.
 * ProcessDailyUpdate runs hunger, then health (wound bleeding, starvation, regeneration, death
 * saves), then a rank-up check. UpdateMorale is called separately; it rebuilds morale from food,
 * camp, health, fatigue and battle record, and can trigger desertion saves. TakeDamage and
 * CalculateCombatEffectiveness serve combat, and only TakeDamage can drive health to zero
 * directly.
 */
using System.Linq;
using UnityEngine;

namespace ArmySystem
{
    [System.Serializable]
    public class Troop
    {
        public string troopName;
        public TroopType troopType;
        public TroopStatus status;

        /// <summary>
        /// Not serialized, so it is null after deserialization until reassigned. While null,
        /// RecalculateStats skips supply scaling and CalculateCombatEffectiveness skips cohesion.
        /// </summary>
        [System.NonSerialized]
        public Unit parentUnit;

        /// <summary>
        /// Initialize sets this from requiredHorses: true for cavalry and Siege, false otherwise.
        /// </summary>
        public bool hasHorse = false;
        public int requiredHorses = 0;

        /// <summary>
        /// Applied only to a troop that needs no horse but has one, giving speed ×1.5.
        /// </summary>
        private float horseMovementBonus = 0.5f;
        /// <summary>
        /// AddFatigue scales incoming fatigue by 1 − 0.3 when hasHorse is set; for example, 10
        /// becomes 7.
        /// </summary>
        public float horseFatigueReduction = 0.3f;

        public bool isWounded = false;
        public float woundSeverity = 0f;
        /// <summary>
        /// The three wound levels: TakeDamage assigns exactly one of them, and UpdateHealth maps
        /// them to daily losses of 2, 5 and 10.
        /// </summary>
        private const float mildWound = 0.2f;
        private const float wound = 0.4f;
        private const float grievousWound = 0.6f;

        // Death save mechanics
        public int deathSavesFailures = 0;
        /// <summary>
        /// A third failed death save kills the troop regardless of the roll.
        /// </summary>
        private const int MAX_DEATH_SAVES = 3;
        private const float BASE_DEATH_CHANCE = 0.2f;

        /// <summary>
        /// UpdateHealth clamps health to between 10 and maxHealth, so only TakeDamage can push it
        /// below 10 or to zero.
        /// </summary>
        public float health = 100f;
        public float maxHealth = 100f;
        public float dailyHealthRegen = 10f;
        public float diseaseModifier = 1f;
        public float starvingHealthDamage = 5f;
        /// <summary>
        /// Recomputed from scratch on each UpdateMorale, so values written elsewhere last only
        /// until the next call.
        /// </summary>
        public float morale = 50f;
        public float maxMorale = 100f;
        public float baseMorale = 50f;
        // Morale breakdown
        public float moraleFoodModifier;     // Impact of food satisfaction
        public float moraleBattleModifier;   // Impact of recent battles
        public float moraleCampModifier;     // Impact of camp quality
        public float moraleHealthModifier;   // Impact of health
        public float moraleFatigueModifier;  // Impact of fatigue

        // Desertion mechanics
        public int desertionSavesFailures = 0;
        /// <summary>
        /// A third failed desertion save makes the troop desert regardless of the roll.
        /// </summary>
        private const int MAX_DESERTION_SAVES = 3;
        private const float BASE_DESERTION_CHANCE = 0.15f;
        /// <summary>
        /// Capped at maxFatigue by AddFatigue. Above 70 it slows movement, and it costs up to 20%
        /// combat effectiveness at the cap.
        /// </summary>
        public float fatigue = 0f;
        public float maxFatigue = 100f;
        public float fatigueModifier = 1f;
        public float fatigueRegen = 5f;
        /// <summary>
        /// This class only reads hunger: above 40 the troop is starving, and it costs up to 20%
        /// combat effectiveness.
        /// </summary>
        public float hunger = 0f;
        public float maxHunger = 100f;
        public bool isStarving = false;
        /// <summary>
        /// Seeded with the base requirement in Initialize, so with a pending supply multiplier of 1
        /// the first UpdateMorale sees satisfaction 1.0 and gets +5.
        /// </summary>
        public float lastFoodReceived = 0f;
        public float experience = 0f;
        /// <summary>
        /// Ranges from 0 to 5 and indexes rankThresholds; each rank adds 10% to attack, defense and
        /// combat effectiveness.
        /// </summary>
        public byte rank = 0;

        [System.NonSerialized]
        private readonly float[] rankThresholds = { 0f, 100f, 300f, 600f, 1000f, 1500f };
        /// <summary>
        /// Set by SetCombatStats and the Cautious trait; RecalculateStats always rebuilds the
        /// public stats from these, so changes to the public copies are overwritten.
        /// </summary>
        private float baseDefense;        
        private float  baseSoftAttack;      
        private float baseHardAttack;       
        private float baseMovementSpeed;
        /// <summary>
        /// Set directly per type and never scaled by rank or supply.
        /// </summary>
        public float armor;    
        public float defense;           
        public float softAttack;        
        public float hardAttack;        
        /// <summary>
        /// SetCombatStats must run before AssignRandomTrait, so that Cautious's +2 is added to the
        /// type's base rather than overwritten. RecalculateStats runs last so that a Veteran's rank
        /// 3 is included in the derived stats.
        /// </summary>
        public void Initialize(TroopType type)
        {
            troopType = type;
            status = TroopStatus.Active;

            GenerateName();
            SetCombatStats(type);
            SetHorseRequirements(type);

            if (requiredHorses > 0)
            {
                hasHorse = true;
            }
            else
            {
                hasHorse = false;
            }

            // Random.value lies between 0 and 1, so about one troop in five gets a trait.
            if (Random.value > 0.8f)
            {
                AssignRandomTrait();
            }
            lastFoodReceived = GetBaseFoodRequirement();
            
            RecalculateStats();
        }

        /// <summary>
        /// Daily food baseline per type, used by UpdateMorale as the denominator of food
        /// satisfaction.
        /// </summary>
        public float GetBaseFoodRequirement()
        {
            switch (troopType)
            {
                case TroopType.Knights: return 20f;    // Heavy cavalry needs lots of food
                case TroopType.MenAtArms: return 15f;  // Professional soldiers
                case TroopType.LightCavalry: return 10f; // Horses eat a lot
                case TroopType.Mercenaries: return 10f;
                case TroopType.Siege: return 20f;        // Engineers
                case TroopType.Crossbowmen: return 5f;   // Ranged troops
                case TroopType.Pikemen: return 5f;       // Standard infantry
                case TroopType.Archers: return 5f;       // Ranged troops
                case TroopType.Spearmen: return 5f;      // Basic infantry
                case TroopType.PeasantLevy: return 5f;   // Poor peasants eat less
                default: return 5f;
            }
        }
        private void GenerateName()
        {
            string[] firstNames = { "William", "Robert", "Richard", "John", "Thomas", 
                                  "Henry", "Geoffrey", "Hugh", "Ralph", "Walter" };
            string[] lastNames = { "Smith", "Cooper", "Fletcher", "Baker", "Miller", 
                                 "Carpenter", "Mason", "Thatcher", "Shepherd", "Porter" };
            
            // The integer Random.Range excludes its upper bound, so any of the ten names can be
            // drawn. There are 100 combinations, so duplicate names are possible.
            troopName = $"{firstNames[Random.Range(0, firstNames.Length)]} {lastNames[Random.Range(0, lastNames.Length)]}";
        }

        /// <summary>
        /// A type with no case here leaves armor and the base stats unchanged, which means zero for
        /// a fresh troop.
        /// </summary>
        private void SetCombatStats(TroopType type)
        {
            switch (type)
            {
                case TroopType.PeasantLevy:
                    armor = 5f;
                    baseDefense = 2f;
                    baseSoftAttack = 30f;
                    baseHardAttack = 10f;
                    baseMovementSpeed = 1f;
                    break;

                case TroopType.Spearmen:
                    armor = 20f;
                    baseDefense = 4f;            // Better than peasant
                    baseSoftAttack = 40f;
                    baseHardAttack = 20f;
                    baseMovementSpeed = 0.8f;
                    break;


                case TroopType.Pikemen:
                    armor = 25f;
                    baseDefense = 6f;           // Best pre-cavalry defense
                    baseSoftAttack = 50f;
                    baseHardAttack = 40f;
                    baseMovementSpeed = 0.7f;
                    break;

                case TroopType.Archers:
                    armor = 10f;
                    baseDefense = 2f;            // Still vulnerable in melee
                    baseSoftAttack = 50f;         // Good ranged attack
                    baseHardAttack = 25f;
                    baseMovementSpeed = 0.9f;
                    break;

                case TroopType.Crossbowmen:
                    armor = 15f;
                    baseDefense = 4f;
                    baseSoftAttack = 45f;
                    baseHardAttack = 45f;        // Better against armor than archers
                    baseMovementSpeed = 0.9f;
                    break;

                case TroopType.LightCavalry:
                    armor = 20f;
                    baseDefense = 6f;           // Mounted advantage
                    baseSoftAttack = 60f;        // Strong raiding capability
                    baseHardAttack = 20f;
                    baseMovementSpeed = 1.4f;
                    break;

                case TroopType.MenAtArms:
                    armor = 40f;
                    baseDefense = 8f;            // Professional soldiers
                    baseSoftAttack = 50f;
                    baseHardAttack = 35f;
                    baseMovementSpeed = 0.9f;
                    break;

                case TroopType.Knights:
                    armor = 60f;
                    baseDefense = 10f;           // Heavy armor
                    baseSoftAttack = 50f;
                    baseHardAttack = 45f;        // Charge attack
                    baseMovementSpeed = 1.2f;
                    break;

                case TroopType.Mercenaries:
                    armor = 40f;
                    baseDefense = 8f;
                    baseSoftAttack = 45f;
                    baseHardAttack = 30f;
                    baseMovementSpeed = 0.9f;
                    break;

                case TroopType.Siege:
                    armor = 10f;
                    baseDefense = 2f;            // Support unit
                    baseSoftAttack = 5f;         // Weak in melee
                    baseHardAttack = 60f;        // Siege damage
                    baseMovementSpeed = 0.5f;
                    break;
            }
        }

        /// <summary>
        /// The Siege value of 4 also makes hasHorse true, which gives Siege the fatigue reduction.
        /// </summary>
        private void SetHorseRequirements(TroopType type)
        {
            switch (type)
            {
                case TroopType.LightCavalry:
                case TroopType.Knights:
                    requiredHorses = 1;
                    break;
                case TroopType.Siege:
                    requiredHorses = 4;
                    break;
                default:
                    requiredHorses = 0;
                    break;

            }
        }

        /// <summary>
        /// Picks one of seven traits uniformly. Brave, Craven, Cautious and Veteran apply their
        /// effect here; for example, Craven leaves maxMorale at 90 and baseMorale at 45. Lucky,
        /// Unlucky and Stalwart act later, through CheckDeathSave and UpdateHealth, and Brave and
        /// Craven also scale desertion chance.
        /// </summary>
        private void AssignRandomTrait()
        {
            string[] traits = new string[]
            {
                "Brave",            // +10 base morale, harder to desert
                "Craven",           // -10 max morale, -5 base morale
                "Cautious",         // +2 defensive bonus
                "Lucky",            // Better death save rolls
                "Unlucky",          // Worse death save rolls
                "Stalwart",        // Better at resisting damage
                "Veteran",         // Starts at rank 3
            };
            personalTrait = traits[Random.Range(0, traits.Length)];

            switch (personalTrait)
            {
                case "Brave":
                    maxMorale += 10f;
                    baseMorale += 10f;
                    break;
                case "Craven":
                    maxMorale -= 10f;
                    baseMorale -= 5f;  
                    break;
                case "Cautious":
                    baseDefense += 2f;
                    break;
                case "Lucky":
                    break;
                case "Unlucky":
                    break;
                case "Stalwart":
                    break;
                case "Veteran":
                    rank = 3;
                    experience = 300;
                    break;
            }
        }

        /// <summary>
        /// Stays null for troops that did not roll a trait, so all the string checks on it simply
        /// fail.
        /// </summary>
        public string personalTrait;
        public int battlesParticipated = 0;
        public int enemiesKilled = 0;
        /// <summary>
        /// Rebuilds from the base values each time, so repeated calls do not compound. For example,
        /// Spearmen at rank 2 get a multiplier of 1.2, so softAttack is 40 × 1.2 = 48; a supply
        /// multiplier of 0.5 then makes it 24.
        /// </summary>
        public void RecalculateStats()
        {
            defense = baseDefense;
            softAttack = baseSoftAttack;
            hardAttack = baseHardAttack;

            float rankMultiplier = 1f + (rank * 0.1f);
            defense *= rankMultiplier;
            softAttack *= rankMultiplier;
            hardAttack *= rankMultiplier;
            if (parentUnit?.parentArmy != null)
            {
                float supplyMultiplier = parentUnit.parentArmy.GetSupplyMultiplier();
                defense *= supplyMultiplier;
                softAttack *= supplyMultiplier;
                hardAttack *= supplyMultiplier;
            }
        }

        public float GetBaseMovementSpeed()
        {
            return baseMovementSpeed;
        }

        /// <summary>
        /// The penalties stack. For example, a wounded Knight with fatigue 80 moves at 1.2 × 0.8 ×
        /// 0.8 = 0.768.
        /// </summary>
        public float GetMovementSpeed()
        {
            float speed = baseMovementSpeed;
            if (requiredHorses == 0 && hasHorse)
            {
                speed *= (1 + horseMovementBonus);
            }
            if (isWounded)
            {
                speed *= 0.8f;
            }
            if (fatigue > 70)
            {
                speed *= 0.8f;
            }

            return speed;
        }

        public void AddFatigue(float amount)
        {
            float fatigueToAdd = amount;
            if (hasHorse)
            {
                fatigueToAdd *= (1 - horseFatigueReduction);
            }
            fatigue = Mathf.Min(fatigue + fatigueToAdd, maxFatigue);
        }

        /// <summary>
        /// UpdateHunger runs first so that UpdateHealth sees the current starving flag.
        /// </summary>
        public void ProcessDailyUpdate(Army parentArmy)
        {
            UpdateHunger(parentArmy);
            UpdateHealth(parentArmy);
            CheckRankUp();
        }
        
        private void UpdateHealth(Army parentArmy)
        {
            // Dead or deserted troops neither heal nor roll death saves.
            if (status != TroopStatus.Active) return;
            
            float supplyMultiplier = parentArmy.GetSupplyMultiplier();
            float healthLoss = 0f;
            float healthGain = 0f;
            float totalLoss = 0f;
            // A severity below 0.2 causes no loss; TakeDamage always assigns at least 0.2.
            if (isWounded)
            {
                // Wounded troops take damage over time
                if (woundSeverity >= grievousWound) healthLoss = 10f;      // Grievous wounds
                else if (woundSeverity >= wound) healthLoss = 5f;  // Serious wounds
                else if (woundSeverity >= mildWound) healthLoss = 2f;  // Flesh wounds
            }

            if (isStarving)
            {
                healthGain = 0f;
                // Starving stops all regeneration and adds 5 to the wound loss before the disease
                // multiplier. For example, a grievous wound with disease 1 costs 15 per day.
                totalLoss = (healthLoss + starvingHealthDamage) * diseaseModifier;
            }
            else
            {
                // Every factor multiplies, so a camp quality or supply multiplier of 0 stops
                // healing entirely.
                healthGain = dailyHealthRegen
                        * parentArmy.armyMedicModifier
                        * parentArmy.armyCampQuality
                        * supplyMultiplier;
                totalLoss = healthLoss * diseaseModifier;
            }

            // Stalwart cuts the day's loss by 20%, for example from 15 to 12.
            if (personalTrait == "Stalwart") totalLoss *= 0.8f;

            health += healthGain - totalLoss;
            // The floor of 10 means the daily update never kills through health alone; death here
            // comes only from CheckDeathSave.
            health = Mathf.Clamp(health, 10f, maxHealth);
            // Recovering above 40 health clears the wound and resets the death-save count.
            if (isWounded && health > 40f)
            {
                isWounded = false;
                woundSeverity = 0f;
                deathSavesFailures = 0;
            }

            // A save is rolled only on days with a loss. Because the floor is 10, a troop that
            // keeps losing health rolls every day until it dies or recovers.
            if (health <= 20f && totalLoss > 0)
            {
                CheckDeathSave();
            }
        }

        /// <summary>
        /// The chance rises by 0.15 per earlier failure. With two failures it is 0.5, which is 0.35
        /// for Lucky and 0.65 for Unlucky. Each survived roll counts as a failure, so a troop gets
        /// at most three saves before dying.
        /// </summary>
        private void CheckDeathSave()
        {
            // Base 20% chance plus 15% per previous failure
            float deathChance = BASE_DEATH_CHANCE + (deathSavesFailures * 0.15f);

            // Trait modifiers
            if (personalTrait == "Lucky") deathChance *= 0.7f;
            if (personalTrait == "Unlucky") deathChance *= 1.3f;

            if (Random.value < deathChance)
            {
                status = TroopStatus.Dead;
                Debug.Log($"{troopName} died from wounds after {battlesParticipated} battles.");
            }
            else
            {
                deathSavesFailures++;
                if (deathSavesFailures >= MAX_DEATH_SAVES)
                {
                    status = TroopStatus.Dead;
                    Debug.Log($"{troopName} succumbed to wounds after failing too many death saves.");
                }
            }
        }

        /// <summary>
        /// For example, with baseMorale 50: food satisfaction 0.6 gives −10, camp 1.2 gives +10,
        /// health 80/100 gives +6, fatigue 30/100 gives +4, and 2 wins against 1 loss gives +5. The
        /// total is 65.
        /// </summary>
        public void UpdateMorale(Army parentArmy)
        {
            if (status != TroopStatus.Active) return;
            
            // Base food satisfaction
            float pendingSupplyMultiplier = parentArmy.GetPendingSupplyMultiplier();
            
            float baseRequirement = GetBaseFoodRequirement() * pendingSupplyMultiplier;
            // A requirement of 0, such as from a pending multiplier of 0, counts as fully
            // satisfied.
            float foodSatisfaction = baseRequirement > 0 ? (lastFoodReceived / baseRequirement) : 1f;
            // Calculate individual modifiers
            if (foodSatisfaction >= 1f) moraleFoodModifier = 5f;
            else if (foodSatisfaction >= 0.8f) moraleFoodModifier = 0f;
            else if (foodSatisfaction >= 0.5f) moraleFoodModifier = -10f;
            else moraleFoodModifier = -30f;

            moraleCampModifier = (parentArmy.armyCampQuality - 1f) * 50f;
            moraleHealthModifier = (health / maxHealth - 0.5f) * 20f;
            moraleFatigueModifier = -((fatigue / maxFatigue - 0.5f) * 20f);
            moraleBattleModifier = (parentArmy.recentWins - parentArmy.recentLosses) * 5f;

            float totalModifiers = moraleFoodModifier + moraleCampModifier + 
                                  moraleHealthModifier + moraleFatigueModifier + 
                                  moraleBattleModifier;

            morale = baseMorale + totalModifiers;
            // The floor of 10 sits below the desertion line of 20, so morale that stays low keeps
            // triggering desertion rolls.
            morale = Mathf.Clamp(morale, 10f, maxMorale);

            // Check for desertion at very low morale
            if (morale <= 20f)
            {
                CheckDesertionSave();
            }
        }

        /// <summary>
        /// The modifiers multiply. For example, with one failure the chance is 0.25; Brave makes it
        /// 0.125, and rank 3 or higher makes it 0.0875.
        /// </summary>
        private void CheckDesertionSave()
        {
            // Base 15% chance plus 10% per previous failure
            float desertionChance = BASE_DESERTION_CHANCE + (desertionSavesFailures * 0.1f);

            // Trait modifiers
            if (personalTrait == "Brave") desertionChance *= 0.5f;
            if (personalTrait == "Craven") desertionChance *= 1.5f;
            
            if (rank >= 3) desertionChance *= 0.7f;

            if (Random.value < desertionChance)
            {
                status = TroopStatus.Deserted;
            }
            else
            {
                desertionSavesFailures++;
                if (desertionSavesFailures >= MAX_DESERTION_SAVES)
                {
                    status = TroopStatus.Deserted;
                }
            }
        }
        /// <summary>
        /// Only derives isStarving from hunger, with the line at 40; hunger itself is not changed
        /// here.
        /// </summary>
        private void UpdateHunger(Army parentArmy)
        {
            if (hunger > 40f)
            {
                isStarving = true;
            }
            else
            {
                isStarving = false;
            }
        }

        /// <summary>
        /// Promotes at most one rank per call, so a large experience gain is worked off one rank
        /// per daily update. Each promotion adds 5 to maxHealth and rebuilds stats with the new
        /// rank.
        /// </summary>
        private void CheckRankUp()
        {
            if (rank < 5 && experience >= rankThresholds[rank + 1])
            {
                rank++;
                maxHealth += 5f;
                RecalculateStats();
                Debug.Log($"{troopName} promoted to rank {rank}!");
            }
        }

        /// <summary>
        /// Health is not clamped here. Crossing 30 while unwounded draws one of the three
        /// severities with equal odds, and an existing wound is never worsened. Reaching 0 marks
        /// the troop Dead at once, without a death save.
        /// </summary>
        public void TakeDamage(float damage, bool inBattle = true)
        {
            health -= damage;

            if (health <= 30f && !isWounded)
            {
                isWounded = true;
                woundSeverity = Random.Range(0, 3) switch
                {
                    0 => mildWound,
                    1 => wound,
                    2 => grievousWound,
                    _ => woundSeverity,
                };
            }

            if (health <= 0f)
            {
                status = TroopStatus.Dead;
            }
        }

        /// <summary>
        /// The factors multiply. For example, severity 0.4 gives 0.6; morale 80 gives ×1.2, making
        /// 0.72; fatigue 50 gives ×0.9, making 0.648; hunger 0 gives ×1; rank 1 gives ×1.1, making
        /// about 0.713. Morale of exactly 30 or 70 is neutral.
        /// </summary>
        public float CalculateCombatEffectiveness()
        {
            float effectiveness = 1f;

            // Calculate wound impact
            if (isWounded)
            {
                effectiveness *= (1f - woundSeverity);
            }

            // Calculate morale impact
            if (morale < 30f)
            {
                effectiveness *= 0.8f;
            }
            else if (morale > 70f)
            {
                effectiveness *= 1.2f;
            }

            // Calculate fatigue impact
            effectiveness *= (1f - (fatigue / maxFatigue) * 0.2f);

            // Calculate hunger impact
            effectiveness *= (1f - (hunger / maxHunger) * 0.2f);

            // Add rank bonus
            effectiveness *= (1f + (rank * 0.1f));

            // Add unit cohesion bonus if in a unit
            if (parentUnit != null)
            {
                // Cohesion multiplies the whole result, so a cohesion of 0 zeroes effectiveness.
                effectiveness *= parentUnit.unitCohesion;
            }

            return effectiveness;
        }
    }
}
