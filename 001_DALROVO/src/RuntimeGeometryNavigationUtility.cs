/*
 * Turns a Selectable's navigation off unless it is already off, or is Explicit with at least one
 * target. Automatic, Horizontal, Vertical, and Explicit with no targets all become None.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public static class RuntimeGeometryNavigationUtility
    {
        public static void Configure(Selectable selectable)
        {
            if (!selectable)
            {
                return;
            }

            // Navigation is a struct, so the edited copy takes effect only when it is assigned
            // back below.
            Navigation navigation = selectable.navigation;
            if (navigation.mode == Navigation.Mode.None)
            {
                return;
            }

            if (navigation.mode == Navigation.Mode.Explicit && HasExplicitTargets(navigation))
            {
                return;
            }

            navigation.mode = Navigation.Mode.None;
            selectable.navigation = navigation;
        }

        private static bool HasExplicitTargets(Navigation navigation)
        {
            return navigation.selectOnUp || navigation.selectOnDown || navigation.selectOnLeft || navigation.selectOnRight;
        }
    }
}
