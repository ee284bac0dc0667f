/*
 * Console command that turns Steam Workshop private acceptance on or off for the running build. It
 * builds an identifier from the build GUID, or from the version when there is no GUID. When
 * enabling, it asks the workshop facade whether the platform is supported, then applies the
 * setting, and it both logs and returns the resulting message.
 */
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    internal static class WorkshopConsoleCommands
    {
        [Command("workshop-private-acceptance", "开启/关闭本 Windows Player 构建的 Steam 创意工坊私密验收；关闭必须重启 Steam 游戏", CommandPlatform.Editor | CommandPlatform.Standalone)]
        private static string ConfigurePrivateAcceptance(bool enabled = true)
        {
            // In the Editor buildGUID is empty, so an "editor:" id built from the version is used
            // in the messages.
            string buildId = string.IsNullOrWhiteSpace(Application.buildGUID) ? $"editor:{Application.version}" : Application.buildGUID;
            string revision = POBWorkshopRuntimeFacade.GetCodeRevision();
            // The platform check applies only when enabling. Disabling always goes on to the
            // facade.
            if (enabled && !POBWorkshopRuntimeFacade.IsPrivateAcceptanceSupportedPlatform())
            {
                string unsupported = $"[Workshop] Private acceptance NOT ENABLED for version={Application.version}, cs={revision}, build={buildId}: unsupported build/profile. Use Windows Editor or a Windows Steam Player built with STEAMWORKS_NET and POB_STEAM_DISTRIBUTION. Public publishing remains disabled.";
                Debug.LogWarning(unsupported);
                return unsupported;
            }

            bool updated = POBWorkshopRuntimeFacade.SetPrivateAcceptanceArmedForCurrentBuild(enabled);
            // A false result gives the no-GUID message whatever the value of enabled, and that
            // message is logged as a warning.
            string state = updated
                ? enabled
                    ? $"[Workshop] Private acceptance ENABLED for version={Application.version}, cs={revision}, build={buildId}. The main-menu entry is available now; restart before testing subscribed content. Public publishing remains disabled."
                    : $"[Workshop] Private acceptance DISABLED for version={Application.version}, cs={revision}, build={buildId}. The main-menu entry is hidden now. Public publishing remains disabled."
                : $"[Workshop] Private acceptance was not armed for version={Application.version}, cs={revision} because this Player has no build GUID.";
            if (updated) Debug.Log(state);
            else Debug.LogWarning(state);
            return state;
        }
    }
}
