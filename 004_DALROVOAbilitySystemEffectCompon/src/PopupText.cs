/*
 * Shows a text popup for an ability. The text comes from a localization table or from the spawn
 * source's name or id, and rich-text tags can be stripped. When the lane mode is set and a
 * registered handler accepts the popup, the handler shows it; otherwise a world popup spawns at
 * the owning core's position. PopupTextDisplayRouter holds that static handler.
 */
#nullable disable
using System.Text.RegularExpressions;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public static class PopupTextDisplayRouter
    {
        /// <summary>
        /// Null until SetHorseRaceLanePromptHandler is called; a second call replaces the earlier
        /// handler.
        /// </summary>
        private static System.Func<Transform, string, Color, float, Sprite, bool> horseRaceLanePromptHandler;

        public static void SetHorseRaceLanePromptHandler(System.Func<Transform, string, Color, float, Sprite, bool> handler)
        {
            horseRaceLanePromptHandler = handler;
        }

        public static bool TryShowHorseRaceLane(Transform runner, string text, Color color, float duration, Sprite icon = null)
        {
            // Returns false both when no handler is set and when the handler declines, which sends
            // PopupText to the world popup instead.
            return horseRaceLanePromptHandler?.Invoke(runner, text, color, duration, icon) == true;
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "弹字",
        "在界面或世界中弹出文字提示。",
        "适合做提示、彩蛋、伤害说明或调试信息。ContentMode 默认读取来源对象的本地化名，也可以配置任意 TextTable + key 显示自定义本地化文本。DisplayMode 可把特定能力提示路由到专用 UI，例如赛马 lane 提示；Scale 只影响世界 DamageNumbersPro 弹字，不影响专用 UI lane 尺寸。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class PopupTextData : EffectComponentData<PopupText>
    {
        public PopupTextDisplayMode DisplayMode;
        public PopupTextContentMode ContentMode;
        public LocalInfo LocalInfo;
        public bool UseId;
        public bool CleanRichText;
        public Color Color = Color.yellow;

        public float Duration = 1f;

        [Min(0f)]
        public float Scale = 1f;
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public class PopupText : EffectComponent<PopupTextData>
    {
        /// <summary>
        /// The lazy pattern removes each tag separately, and it also removes any other text
        /// enclosed in angle brackets.
        /// </summary>
        private static readonly Regex RichTextTagRegex = new Regex("<.*?>");

        public override void ExecuteEffect(Core target)
        {
            var text = ResolveText();
            if (string.IsNullOrWhiteSpace(text))
                return;

            if (data.CleanRichText)
                text = RichTextTagRegex.Replace(text, string.Empty);

            // Durations under half a second are raised to 0.5, so a configured 0.2 shows for 0.5
            // seconds.
            var duration = Mathf.Max(data.Duration, 0.5f);
            if (data.DisplayMode == PopupTextDisplayMode.HorseRaceLane &&
                PopupTextDisplayRouter.TryShowHorseRaceLane(core.transform, text, data.Color, duration))
            {
                return;
            }

            POBAssetsUtilities.SpawnPopupText(
                core.Position,
                text,
                data.Color,
                duration,
                data.Scale);
        }

        private string ResolveText()
        {
            if (data.ContentMode == PopupTextContentMode.Localization)
                return POBUtilities.LocalizationUtilities.GetText(data.LocalInfo.textTable, data.LocalInfo.key);

            // In source-name mode, a spawn source that is not INameLocalizable yields null, and
            // ExecuteEffect then shows nothing.
            if (spawnSource is not INameLocalizable localizable)
                return null;

            return data.UseId ? localizable.GetId() : localizable.GetLocalizedName();
        }
    }
}
