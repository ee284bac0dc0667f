using System;

namespace DALROVO
{
    /// <summary>Hub navigation data; active-run restore fields use the level save contract.</summary>
    [Serializable]
    public class HubNavigationSaveData
    {
        #region 字段 / Fields

        /// <summary>
        /// Empty or null means no hub room is recorded.
        /// </summary>
        public string currentRoomName;

        #endregion
    }
}
