/*
 * Constructs an inventory of type T and binds it to the given core through Init.
 */
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public static class InventoryFactory
    {
        public static T Create<T> (Core core) where T : InventoryBase, new()
        {
            var inventory = new T();
            inventory.Init(core);
            return inventory;
        }
    }
}
