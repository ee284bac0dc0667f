/*
 * Quantum Console commands for trying out attack warning visuals during play. One command starts
 * or stops a shape preview through AttackTelegraphPreview, after turning the shape name into a
 * kind. The other checks a line style and a hit mode, confirms that gameplay is running and the
 * config asset is ready, and then stores a temporary look through AttackTelegraphOverrides, or
 * clears it on reset. Any bad argument returns a usage string and leaves the current state as it
 * was.
 */
using System;
using QFSW.QC;
using QFSW.QC.Suggestors.Tags;
using UnityEngine;
using DALROVO.FSMSystem;

namespace DALROVO
{
    internal static class TelegraphConsoleCommands
    {
        [Command("pob-telegraph-preview", "范围样机：all（默认）或 cone/cone-open/band/circle/stop，不改攻击", CommandPlatform.Builder | CommandPlatform.Standalone)]
        private static string Preview([Suggestions("all", "cone", "cone-open", "band", "circle", "stop")] string shape = "all")
        {
            // "stop" is checked before name resolution, so it never reaches TryResolveSelection.
            // Like every comparison here, it ignores case.
            if (string.Equals(shape, "stop", StringComparison.OrdinalIgnoreCase))
            {
                AttackTelegraphPreview.StopCurrent();
                return "范围样机已停止；正式攻击预警、外观覆盖和存档保持不变。";
            }
            // An unknown shape returns early, so any preview already running keeps going
            // unchanged.
            if (!AttackTelegraphPreview.TryResolveSelection(shape, out int kind))
                return "未知范围形状。用法：pob-telegraph-preview [all/cone/cone-open/band/circle/stop]；当前预览保持不变。";
            return AttackTelegraphPreview.StartPreview(kind);
        }

        [Command("pob-telegraph", "预警样机：line/laser/dashed/chevron/dots/braid/reset [stop/pierce]（默认 line stop，21 像素描线 0.1s 自身淡入）", CommandPlatform.Editor | CommandPlatform.Standalone)]
        private static string Telegraph(
            [Suggestions("line", "laser", "dashed", "chevron", "dots", "braid", "reset")] string mode = "line",
            [Suggestions("stop", "pierce")] string hit = "stop")
        {
            if (string.Equals(mode, "reset", StringComparison.OrdinalIgnoreCase))
            {
                AttackTelegraphOverrides.Reset();
                return "已恢复 AttackTelegraphConfig 默认外观；新版预警仍正常启用，不修改攻击。";
            }
            // "line" is tracked apart from "laser". Both pick Laser here, but for "line" the style
            // is later replaced by the config's DefaultStyle once the config is known to be ready.
            bool line = string.Equals(mode, "line", StringComparison.OrdinalIgnoreCase);
            AttackTelegraphLineStyle style;
            if (line || string.Equals(mode, "laser", StringComparison.OrdinalIgnoreCase)) style = AttackTelegraphLineStyle.Laser;
            else if (string.Equals(mode, "dashed", StringComparison.OrdinalIgnoreCase)) style = AttackTelegraphLineStyle.Dashed;
            else if (string.Equals(mode, "chevron", StringComparison.OrdinalIgnoreCase)) style = AttackTelegraphLineStyle.Chevron;
            else if (string.Equals(mode, "dots", StringComparison.OrdinalIgnoreCase)) style = AttackTelegraphLineStyle.Dots;
            else if (string.Equals(mode, "braid", StringComparison.OrdinalIgnoreCase)) style = AttackTelegraphLineStyle.Braid;
            else
                return "未知预瞄模式。用法：pob-telegraph [line/laser/dashed/chevron/dots/braid/reset] [stop/pierce]；省略参数为 line stop（SO 默认描线），当前预瞄保持不变。";

            // The hit mode is parsed only after the style succeeds, so a bad style is reported
            // first and a bad hit mode second.
            AttackTelegraphHitMode target;
            if (string.Equals(hit, "stop", StringComparison.OrdinalIgnoreCase)) target = AttackTelegraphHitMode.StopAtFirstHit;
            else if (string.Equals(hit, "pierce", StringComparison.OrdinalIgnoreCase)) target = AttackTelegraphHitMode.Penetrate;
            else return "未知截断方式，请选择 stop / pierce；当前预瞄保持不变。";

            // The runtime and config checks come after argument parsing, so a typo gets its usage
            // message even outside play mode.
            if (!Application.isPlaying || !Player.Instance || !Player.Instance.IsGameplayRuntimeActive)
                return "请进入游戏战斗后调试预警外观；正式预警已默认启用。";
            // The pattern binds Current to a local, and Unity's bool check then rejects a null or
            // destroyed asset before IsReady is read.
            if (!(ConfigLoadSingleton<AttackTelegraphConfig>.Current is var displayConfig) || !displayConfig || !displayConfig.IsReady)
                return "AttackTelegraphConfig 资源未就绪，当前预瞄保持不变。";
            if (line) style = displayConfig.DefaultStyle;
            // A failed TrySet returns the same text as the not-ready check above, so the two cases
            // look identical to the user.
            if (!AttackTelegraphOverrides.TrySet(style, target))
                return "AttackTelegraphConfig 资源未就绪，当前预瞄保持不变。";
            // The label comes from the final style, so "line" shows the label of whatever default
            // the config holds. Laser, and any style not listed, falls through to the last label.
            string kind = style == AttackTelegraphLineStyle.Dashed ? "流动虚线" : style == AttackTelegraphLineStyle.Chevron ? "箭头流" : style == AttackTelegraphLineStyle.Dots ? "光点" : style == AttackTelegraphLineStyle.Braid ? "编织双线" : "激光描线";
            return $"预警临时外观：{kind}，{(target == AttackTelegraphHitMode.StopAtFirstHit ? "遇目标或地形停止" : "穿透显示")}。当前或下一次预瞄生效，不改变子弹碰撞；同轴重叠线共享主体，保留来源标记；目标末端藏于角色后，墙前圆润收尾；随机攻击显示边界，不预抽随机结果；扇形远端渐隐不表示射程。reset、回主菜单或结束运行恢复 SO 默认。";
        }
    }
}
