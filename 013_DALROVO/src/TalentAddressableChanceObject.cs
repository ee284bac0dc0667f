using System;

namespace DALROVO
{
    /// <summary>
    /// An extra addressable choice for a refresh pickup's pool, offered only while the player owns
    /// Talent.
    /// </summary>
    [Serializable]
    public class TalentAddressableChanceObject
    {
        public TalentID Talent;
        public AddressableChanceObject Choice;
    }
}
