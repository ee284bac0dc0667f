/*
 * Wraps a talent identifier string in a serializable object; the constructor stores it unchanged.
 */
using System;
using TelnoLio;

namespace DALROVO
{
    [Serializable]
    public class TalentID
    {
        [SearchableString("GetAllTalentID")]
        public string ID;

        public TalentID(string id)
        {
            ID = id;
        }
    }
}
