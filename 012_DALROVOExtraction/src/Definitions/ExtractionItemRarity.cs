namespace DALROVO.Extraction
{
    /// <summary>
    /// Item rarity from common (White) to mythic (Red); config files store it as the int value.
    /// </summary>
    public enum ExtractionItemRarity
    {
        White,
        Green,
        Blue,
        Purple,
        Orange,
        Red,
    }
}
