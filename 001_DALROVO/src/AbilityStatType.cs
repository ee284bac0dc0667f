/// <summary>
/// Ability stats enumeration showing characteristics of a specific ability.
/// </summary>
public enum AbilityStatType 
{
    /// <summary>
    /// Characteristics of one ability rather than of a character.
    /// </summary>
    ApplyChance,
    CoolDown,
}
