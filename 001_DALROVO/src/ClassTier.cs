namespace DALROVO
{
    public enum ClassTier
    {
        I,
        II,
    }
}
