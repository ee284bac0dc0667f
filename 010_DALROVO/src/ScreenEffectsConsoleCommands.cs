/*
 * Implements the pob-screen-fx command, which routes a preset or group name to one of several
 * full-screen preview paths. The name is trimmed and lowercased, then a matching preset overwrites
 * group and variant, and also angle when the preset defines one, while the other positional
 * arguments keep their meaning. "list" and "stop" are handled first. Impact, cut and legacy are
 * validated and handed to FullscreenPreviewLauncher, and room and ult fall through to a local path
 * that adds a FullscreenEffectPreview component to the camera. Rejected input produces a message
 * string as the command's result.
 */
using QFSW.QC;
using UnityEngine;

namespace DALROVO {
    static class ScreenEffectsConsoleCommands {
        /// <summary>
        /// Indexed by style: room variants 1 to 3 map to 0 to 2, and ult variants 1 to 3 map to 3
        /// to 5.
        /// </summary>
        static readonly string[] StyleNames = { "墨蚀", "折幕", "棱镜", "聚焦", "脉冲", "裂隙" };

        [Command("pob-screen-fx")]
        static string ScreenFx([ScreenEffectName] string group = "list",
            int variant = 1, float duration = 3f, float strength = 1f,
            float angle = 0f, int cuts = 5, float density = 7f, int seed = 17,
            float separation = 0.065f, float centerX = .5f, float centerY = .5f) {
            // A null argument becomes "list", so it prints the usage text.
            group = (group ?? "list").Trim().ToLowerInvariant();
            if (ScreenEffectPresets.TryResolve(group,out string resolvedGroup,out int resolvedVariant,out float? presetAngle)) {
                group=resolvedGroup; variant=resolvedVariant;
                // Presets without an angle keep whatever angle was typed.
                if(presetAngle.HasValue) angle=presetAngle.Value;
            }
            if (group == "list") return "输入 pob-screen-fx 后加空格，补全第一个参数即可直接逐个测试，无需再填编号：\n当前新版：glass 玻璃碎落 / cut-multi 分区连斩 / ult-rift 多裂隙 / cut-blade 刀锋\n统一配置：Config/ScreenImpactPreviews SO；展开材质调整数量/角度/位移/光效，展开震屏配置并调整时点。\n新版命令只调总时长0.5~10秒、强度0~1；例如 glass 1 3 0.8（1为编号占位）。\nroom-ink 墨蚀 / room-shutters 折幕 / room-prism 棱镜\nult-focus 聚焦 / ult-pulse 脉冲\n旧 -v2 后缀与 ult-rift-multi 仍可解析，但不再作为重复的补全项。\n例如 pob-screen-fx cut-blade；pob-screen-fx ult-pulse。\n命名预设固定效果编号和预设角度，其余参数位置不变；自定义编号/角度可继续用旧写法：\n房间过场：room 1 墨蚀 / room 2 折幕 / room 3 棱镜\n大招氛围：ult 1 聚焦 / ult 2 脉冲 / ult 3 裂隙\n切屏效果：cut 1 单刀 / cut 2 多刀 / cut 3 玻璃；legacy 1 旧碎屏对比\n例如 pob-screen-fx room 1；pob-screen-fx ult 2 5 0.7\n横斩 pob-screen-fx cut 1；竖斩 pob-screen-fx cut 1 3 1 90\n多刀 pob-screen-fx cut 2 3 1 15 5；玻璃 pob-screen-fx cut 3\ncut后续参数：角度、刀数1~8、密度3~18、seed、分离量0~0.2、中心X/Y(0~1)。\nroom/ult：0.5~10秒、强度0~1；cut/legacy：0.15~10秒、强度0~2。\n准备成功后自动关闭控制台并延迟0.25秒播放；list/stop/失败保留面板。新预览替换旧预览，pob-screen-fx stop 只停止预览，不停正式过场/大招/碎屏。";
            if (group == "stop") return FullscreenPreviewLauncher.StopPreviews();
            if (group == "impact") {
                // The camera is checked before the library is loaded; if the library fails to
                // load, PreviewImpact receives null.
                if (!FullscreenPreviewLauncher.TryGetCamera(out _,out string cameraError)) return cameraError;
                ScreenImpactPreviewLibrary library=Resources.Load<ScreenImpactPreviewLibrary>("Config/ScreenImpactPreviews");
                return FullscreenPreviewLauncher.PreviewImpact(library?library.Find(variant):null,duration,strength);
            }
            if (group == "cut") {
                if(!FullscreenEffectPreview.AreFractureParametersValid(variant,duration,strength,angle,cuts,density,separation,centerX,centerY))
                    return "cut编号1~3、秒数0.15~10、强度0~2、刀数1~8、密度3~18、分离量0~0.2、中心0~1；参数须有限。当前预览保持不变。";
                // Variant 3 sets the glass flag, and the cuts argument is used only for variant 2,
                // otherwise one cut; "cut 2 3 1 15 5" gives a multi-cut at 15 degrees with 5 cuts.
                return FullscreenPreviewLauncher.PreviewFracture(new ScreenFractureSettings(variant==3,angle,variant==2?cuts:1,
                    duration,strength,separation,centerX,centerY,density,seed));
            }
            if (group == "legacy") {
                // The ranges are written as negated inclusive checks, so NaN fails every
                // comparison and is rejected.
                if(variant!=1||!(duration>=.15f&&duration<=10)||!(strength>=0&&strength<=2))
                    return "legacy仅编号1，秒数0.15~10、强度0~2；参数须有限。当前预览保持不变。";
                // Strength fills the peak slot, 0.08 the rise time, duration the fall time and
                // 0.03 the fall speed.
                return FullscreenPreviewLauncher.PreviewLegacy(strength,.08f,duration,.03f);
            }
            if (group != "room" && group != "ult")
                return "请选择第一个参数的效果补全项，或使用旧组 room / ult / cut / legacy；list 查看用法，stop 停止预览。";
            // "ult 2" gives 3 + 2 - 1 = 4. The next check rejects an out-of-range variant before
            // StyleNames is indexed.
            int style=(group=="room"?0:3)+variant-1;
            if(variant<1||variant>3||!FullscreenEffectPreview.AreParametersValid(style,duration,strength))
                return "编号须为 1~3，秒数须为 0.5~10，强度须为 0~1（不接受 NaN/Infinity）。";
            if (!FullscreenPreviewLauncher.TryGetCamera(out Camera camera,out string error))
                return error;
            var assets = LoadAssets.Current;
            // Needs the current assets' TransitionFeature to be a live Blit with settings; the
            // extra !feature catches a destroyed Unity object.
            if (!assets || !(assets.TransitionFeature is Blit feature) || !feature || feature.settings == null)
                return "当前场景尚无可用的全屏渲染层或主相机，请进入房间后重试。";
            // The VFX setting is clamped to 0..1 and scales the request; strength 0.8 with a
            // setting of 0.5 gives 0.4.
            float finalStrength = strength * Mathf.Clamp01(SettingPanel.VFXIntensity);
            if (finalStrength <= 0)
                return "当前预览强度或设置中的 VFX 强度为 0；未开启预览。";
            Shader shader = Resources.Load<Shader>("FullscreenEffectPreview");
            if (!shader || !shader.isSupported)
                return "预览 Shader 未加载或当前设备不支持；原效果保持不变。";
            // The component is added before Begin, so a throwing Begin is followed by Stop on that
            // same component.
            var preview = camera.gameObject.AddComponent<FullscreenEffectPreview>();
            try { preview.Begin(feature, camera, shader, style, duration, finalStrength); }
            catch (System.Exception e) { preview.Stop(); return "未能开始预览：" + e.Message; }
            // The message reports the scaled strength rather than the typed one.
            return FullscreenPreviewLauncher.CompletePreparation(string.Format("已准备「{0}」{1:0.##} 秒，强度 {2:0.##}，自动关闭控制台后播放，结束自动还原。",
                StyleNames[style], duration, finalStrength));
        }
    }
}
