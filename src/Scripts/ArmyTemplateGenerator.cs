// ArmyTemplateGenerator.cs
using System;
using System.Collections.Generic;
using ArmySystem;

/// <summary>
/// Serializable so that ArmyManager.armyTemplates can be shown and edited in the Unity inspector as
/// a list of these objects.
/// </summary>
[System.Serializable]
public class ArmyTemplate
{
    public string templateName;
    public ArmyTemplateType templateType;
    
    public List<UnitComposition> units = new List<UnitComposition>();
    
    /// <summary>
    /// The horse range is inclusive at both ends in CreateArmyFromTemplate. With these defaults a
    /// template that never sets them yields 5 to 30 horses.
    /// </summary>
    public int minHorses = 5;
    public int maxHorses = 30;
}

[System.Serializable]
public class UnitComposition
{
    public TroopType troopType;
    public int minCount;
    public int maxCount;
    /// <summary>
    /// CreateArmyFromTemplate treats this as an independent chance for the composition to appear,
    /// not a share relative to the other entries. The unit is included when Random.value is at most
    /// weight, so 1 always includes it and 0.8 includes it about 80% of the time.
    /// </summary>
    public float weight = 1f; // Relative frequency
}

public static class ArmyTemplateGenerator
{
    /// <summary>
    /// Builds a new list of five new templates on each call, so a caller can edit the result
    /// without affecting later calls. Only the Horse Thieves archers (0.8) and the Local Militia
    /// men-at-arms (0.5) have weights below 1; every other composition is always rolled.
    /// </summary>
    public static List<ArmyTemplate> CreateDefaultTemplates()
    {
        List<ArmyTemplate> templates = new List<ArmyTemplate>();
        
        // Warband Template
        templates.Add(new ArmyTemplate
        {
            templateName = "Balanced Warband",
            templateType = ArmyTemplateType.Balanced,
            minHorses = 10,
            maxHorses = 20,
            units = new List<UnitComposition>
            {
                new UnitComposition { troopType = TroopType.Knights, minCount = 2, maxCount = 5, weight = 1f },
                new UnitComposition { troopType = TroopType.MenAtArms, minCount = 5, maxCount = 12, weight = 1f },
                new UnitComposition { troopType = TroopType.Archers, minCount = 8, maxCount = 15, weight = 1f },
                new UnitComposition { troopType = TroopType.Spearmen, minCount = 10, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.PeasantLevy, minCount = 15, maxCount = 30, weight = 1f }
            }
        });
        
        // Horse Thieves Template
        templates.Add(new ArmyTemplate
        {
            templateName = "Horse Thieves Band",
            templateType = ArmyTemplateType.CavalryHeavy,
            minHorses = 20,
            maxHorses = 40,
            units = new List<UnitComposition>
            {
                new UnitComposition { troopType = TroopType.LightCavalry, minCount = 10, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.PeasantLevy, minCount = 8, maxCount = 16, weight = 1f },
                new UnitComposition { troopType = TroopType.Archers, minCount = 10, maxCount = 15, weight = 0.8f }
            }
        });
        
        // Petty Thieves Template
        templates.Add(new ArmyTemplate
        {
            templateName = "Petty Thieves",
            templateType = ArmyTemplateType.InfantryHeavy,
            minHorses = 3,
            maxHorses = 10,
            units = new List<UnitComposition>
            {
                new UnitComposition { troopType = TroopType.PeasantLevy, minCount = 10, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.Spearmen, minCount = 5, maxCount = 10, weight = 1f },
                new UnitComposition { troopType = TroopType.Archers, minCount = 5, maxCount = 10, weight = 1f }
            }
        });
        
        // Deserters Template
        templates.Add(new ArmyTemplate
        {
            templateName = "Deserters",
            templateType = ArmyTemplateType.Elite,
            minHorses = 25,
            maxHorses = 50,
            units = new List<UnitComposition>
            {
                new UnitComposition { troopType = TroopType.LightCavalry, minCount = 10, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.MenAtArms, minCount = 20, maxCount = 30, weight = 1f },
                new UnitComposition { troopType = TroopType.Mercenaries, minCount = 15, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.Crossbowmen, minCount = 15, maxCount = 20, weight = 1f }
            }
        });
        
        // Local Militia Template
        templates.Add(new ArmyTemplate
        {
            templateName = "Local Militia",
            templateType = ArmyTemplateType.Militia,
            minHorses = 1,
            maxHorses = 5,
            units = new List<UnitComposition>
            {
                new UnitComposition { troopType = TroopType.PeasantLevy, minCount = 30, maxCount = 60, weight = 1f },
                new UnitComposition { troopType = TroopType.Spearmen, minCount = 10, maxCount = 20, weight = 1f },
                new UnitComposition { troopType = TroopType.Archers, minCount = 5, maxCount = 15, weight = 1f },
                new UnitComposition { troopType = TroopType.MenAtArms, minCount = 1, maxCount = 3, weight = 0.5f }
            }
        });
        
        return templates;
    }
    
    /// <summary>
    /// Draws a horse count, then rolls each composition in list order for inclusion and size. The
    /// army always gets the NeutralKingdom faction whatever the template says. For example, Local
    /// Militia yields 30 to 60 levy, 10 to 20 spearmen and 5 to 15 archers, plus 1 to 3 men-at-arms
    /// half of the time.
    /// </summary>
    public static Army CreateArmyFromTemplate(ArmyTemplate template, HexCell location)
    {
        Army newArmy = new Army();
        
        // Generate horse count
        int horses = UnityEngine.Random.Range(template.minHorses, template.maxHorses + 1);
        
        // Initialize army
        newArmy.Initialize(template.templateName, location, horses, 10000f, Faction.NeutralKingdom);
        
        // Add units based on composition
        foreach (var composition in template.units)
        {
            if (UnityEngine.Random.value <= composition.weight)
            {
                int count = UnityEngine.Random.Range(composition.minCount, composition.maxCount + 1);
                // Skips a composition whose range allows zero, such as minCount 0 and maxCount 0,
                // so that AddUnit is never called with an empty count.
                if (count > 0)
                {
                    newArmy.AddUnit(composition.troopType, count);
                }
            }
        }
        
        return newArmy;
    }
}
