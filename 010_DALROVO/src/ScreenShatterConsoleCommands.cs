/*
 * Provides the older shatter and cut console commands plus pob-shockwave, all as thin wrappers
 * over FullscreenPreviewLauncher. ShatterScreen and ShatterSlash go to the legacy preview.
 * ScreenCut, ScreenMultiCut and ScreenGlass build ScreenFractureSettings, fixing whichever values
 * they don't expose, and send them through Preview. pob-shockwave splits between the four newer
 * one-shot styles, sent to PreviewShockwave, and the Basic path, which parses a SizeType and fires
 * EffectManager.ShockWave at the player's position.
 */
using QFSW.QC;
using UnityEngine;

namespace DALROVO {
    static class ScreenShatterConsoleCommands {
        [Command]
        static string ShatterScreen(float targetValue = 1f, float fallTargetValue = 0f, float duration = 1f)
        {
            // A target of zero or below stops the previews instead of playing one.
            if(targetValue<=0f) return StopScreenEffects();
            // The target fills the peak slot, the rise time is fixed at 0.08, duration is the fall
            // time, and fallTargetValue goes in the fourth, fall-speed slot.
            return FullscreenPreviewLauncher.PreviewLegacy(targetValue,.08f,duration,fallTargetValue);
        }

        /// <summary>
        /// Exposes all four legacy parameters in the same order PreviewLegacy takes them.
        /// </summary>
        [Command]
        static string ShatterSlash(float peakValue = 0.8f, float riseTime = 0.05f,
            float fallTime=.7f, float fallSpeed=.005f) =>
            FullscreenPreviewLauncher.PreviewLegacy(peakValue,riseTime,fallTime,fallSpeed);

        // angle:0=horizontal.
        [Command]
        static string ScreenCut(float angle = 0f, float duration = 1.1f,
            float strength = 1f, float separation = 0.065f,
            float centerX = .5f, float centerY = .5f,
            int seed = 17
        ) => Preview(new ScreenFractureSettings(false,angle,1,duration,strength,separation,centerX,centerY,7f,seed));

        /// <summary>
        /// Always centred at (0.5, 0.5) with density 7; cuts and angle come straight from the
        /// arguments.
        /// </summary>
        [Command]
        static string ScreenMultiCut(int cuts = 5, float angle = 15f,
            float duration = 1.4f, float strength = 1f,
            float separation = 0.065f, int seed=17
        ) => Preview(new ScreenFractureSettings(false,angle,cuts,duration,strength,separation,.5f,.5f,7f,seed));

        /// <summary>
        /// Glass mode, with the angle fixed at 0, one cut and separation 0.065; density and centre
        /// stay adjustable.
        /// </summary>
        [Command]
        static string ScreenGlass(
            float duration = 1.35f, float strength = 1f,
            float density = 7f, float centerX = .5f, float centerY = .5f,
            int seed = 17
        ) => Preview(new ScreenFractureSettings(true,0f,1,duration,strength,0.065f,centerX,centerY,density,seed));

        static string StopScreenEffects() {
            return FullscreenPreviewLauncher.StopPreviews();
        }

        static string Preview(ScreenFractureSettings settings) {
            return FullscreenPreviewLauncher.PreviewFracture(settings);
        }
        
        /// <summary>
        /// The result string is the console reply; the Basic path returns null and reports only
        /// through the Unity log.
        /// </summary>
        [Command("pob-shockwave")]
        static string ShockWave([ShockwaveName] string type = "Basic",int count = 1,float duration = -1f,
            float offsetX = 0f, float offsetY = 0f, float radius=-1f,float strength=1f,bool world=false
        ) {
            // Null becomes "Basic". The type is trimmed but keeps its case, because every
            // comparison below ignores case.
            type=(type??"Basic").Trim();
            if(string.Equals(type,"list",System.StringComparison.OrdinalIgnoreCase))return "pob-shockwave [Basic/Hammer/Implosion/Pressure/Electric]：默认在玩家transform.position触发。\n后续：count duration offsetX offsetY radius strength world；新版count=1，duration/radius=-1使用ScreenImpactPreviews/Shockwaves，world=true为绝对XY。\nHammer重锤猛推；Implosion先吸后爆；Pressure/Electric为光波。例：pob-shockwave Hammer；pob-shockwave Implosion 1 -1 3 1。\nBasic沿用旧尺寸/次数配置，旧写法Medium/Small等仍可用；stop只停新版预览，不停正式基础波。";
            if(string.Equals(type,"stop",System.StringComparison.OrdinalIgnoreCase))return FullscreenPreviewLauncher.StopPreviews();
            // Enum.Parse relies on ShockwavePreviewStyle having members with these four names; a
            // missing member would throw instead of returning a message.
            if(string.Equals(type,"Pressure",System.StringComparison.OrdinalIgnoreCase)||
                string.Equals(type,"Electric",System.StringComparison.OrdinalIgnoreCase)||
                string.Equals(type,"Hammer",System.StringComparison.OrdinalIgnoreCase)||
                string.Equals(type,"Implosion",System.StringComparison.OrdinalIgnoreCase)) {
                // The newer styles play once, so any count other than exactly 1 is refused.
                if(count!=1)return "新版冲击波为一次性效果，count须为1；当前预览保持不变。";
                var pressureStyle=System.Enum.Parse<ShockwavePreviewStyle>(type,true);
                return FullscreenPreviewLauncher.PreviewShockwave(pressureStyle,offsetX,offsetY,world,duration,radius,strength);
            }
            // "Basic" means SizeType.Medium; any other name is parsed as a SizeType, which keeps
            // older size names working.
            SizeType size=SizeType.Medium;
            if(!string.Equals(type,"Basic",System.StringComparison.OrdinalIgnoreCase)) {
                // IsDefined rejects numeric text such as "99", which TryParse accepts even when no
                // member has that value.
                if(!System.Enum.TryParse(type,true,out size)||!System.Enum.IsDefined(typeof(SizeType),size))
                    return "请选择 Basic / Hammer / Implosion / Pressure / Electric；list查看用法。";
            }
            // The Basic path refuses radius, strength or world whenever they differ from their
            // defaults; radius is compared exactly against the -1 default.
            if(world||radius!=-1f||strength!=1f)return "基础版使用尺寸配置和相对位置，不支持新版radius/strength/world参数。";
            PlayBasicShockwave(size,count,duration,offsetX,offsetY);
            return null;
        }

        /// <summary>
        /// Logs a warning and does nothing when the EffectManager or Player singleton is missing.
        /// </summary>
        static void PlayBasicShockwave(SizeType size,int count,float duration,float offsetX,float offsetY) {
            if (!PersistentSingleton<EffectManager>.Instance) { Debug.LogWarning("[Console] EffectManager not found."); return; }
            Player player = PersistentSingleton<Player>.Instance;
            if (!player) { Debug.LogWarning("[Console] Player not found."); return; }

            // The offsets are relative to the player, and z is kept.
            Vector3 position = player.transform.position + new Vector3(offsetX, offsetY, 0f);
            // A count of 0 or -3 becomes 1.
            count = Mathf.Max(1, count);
            EffectManager.ShockWave(position, size, duration, count);
            // A duration of zero or below, such as the -1 default, is logged as "config".
            string used = duration > 0f ? $"{duration:0.###}s" : "config";
            Debug.Log($"[Console] Shockwave {size} x{count} near player at offset ({offsetX:0.###}, {offsetY:0.###}), duration={used}.");

        }
    }
    public sealed class ShockwaveNameAttribute:SuggestorTagAttribute {
        readonly IQcSuggestorTag[] tags={new ShockwaveNameTag()};
        public override IQcSuggestorTag[] GetSuggestorTags()=>tags;
    }
    /// <summary>
    /// Offers a fixed list; older size names such as "Medium" are accepted but not suggested.
    /// </summary>
    public sealed class ShockwaveNameSuggestor:BasicCachedQcSuggestor<string> {
        protected override bool CanProvideSuggestions(SuggestionContext context,SuggestorOptions options)=>
            context.HasTag<ShockwaveNameTag>();
        protected override System.Collections.Generic.IEnumerable<string> GetItems(SuggestionContext context,SuggestorOptions options)=>
            new[]{"Basic","Hammer","Implosion","Pressure","Electric","list","stop"};
        protected override IQcSuggestion ItemToSuggestion(string value)=>new RawSuggestion(value,true);
    }
}
