/*
 * Applies the localized UI font to this GameObject each time it becomes enabled.
 */
using UnityEngine;

namespace DALROVO
{
    public class LocalizedUIFontApplier : MonoBehaviour
    {
        void OnEnable()
        {
            LocalizedUIFontManager.ApplyTo(gameObject, null);
        }
    }
}
