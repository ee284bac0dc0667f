/*
 * A serialized list of Unity object references kept as an asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Tools
{
    public class QuickAssetCollection : ScriptableObject
    {
        public List<Object> assets = new List<Object>();

    }
}
