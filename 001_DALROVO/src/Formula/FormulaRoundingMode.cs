namespace TelnoLio.Formula
{
    /// <summary>
    /// How a formula's result becomes an int. Round is the default.
    /// </summary>
    public enum FormulaRoundingMode
    {
        Round,
        Floor
    }
}
