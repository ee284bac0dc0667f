using System.Collections.Generic;
using LeTai.TrueShadow;
using TMPro;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Keeps TrueShadow's TMP submesh contract synchronized after a language font swap.
    /// </summary>
    public static class TMPTrueShadowSync
    {
        /// <summary>
        /// Holds the shadows collected in one language change until ApplyLanguageChange consumes
        /// them.
        /// </summary>
        static readonly List<TrueShadow> pendingShadows = new List<TrueShadow>();

        public static void BeginLanguageChange()
        {
            pendingShadows.Clear();
        }

        public static void Track(TMP_Text text)
        {
            if (text == null)
                return;
            var shadow = text.GetComponent<TrueShadow>();
            if (shadow != null)
                pendingShadows.Add(shadow);
        }

        /// <summary>
        /// A font asset replacement does not make TMP regenerate its renderer mesh. Refresh each
        /// affected text once, then give TrueShadow its normal and shadow submeshes.
        /// </summary>
        public static void ApplyLanguageChange()
        {
            foreach (var shadow in pendingShadows)
            {
                // Destroyed or disabled shadows are skipped, and the whole list is cleared
                // afterwards anyway.
                if (shadow == null || !shadow.isActiveAndEnabled)
                    continue;
                var text = shadow.GetComponent<TextMeshProUGUI>();
                if (text == null)
                    continue;
                // The mesh is rebuilt first so the copy below reads submeshes that match the new
                // font.
                text.ForceMeshUpdate();
                shadow.CopyToTMPSubMeshes();
            }
            pendingShadows.Clear();
        }
    }
}
