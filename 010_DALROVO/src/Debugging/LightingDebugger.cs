/*
 * Shows an on-screen lighting and rendering report that is toggled with F8. Update handles the
 * keys and rebuilds the report text every half second while the panel is visible. UpdateDebugInfo
 * builds that text from quality settings, the active URP asset, RenderSettings, a count of scene
 * lights and system info, and stores it in debugInfo. OnGUI only draws the stored text, so the
 * report costs nothing while hidden. LateUpdate lets digit keys 1–6 switch the quality level while
 * the panel is open. F9 copies a freshly rebuilt report to the clipboard.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace DALROVO.Debugging
{
    /// <summary>
    /// 光影调试工具 - 在Game场景中按F8查看当前URP配置
    /// 将此脚本挂到场景中任意GameObject上即可使用
    /// </summary>
    public class LightingDebugger : MonoBehaviour
    {
        /// <summary>
        /// Gates refreshing, drawing and the quality hotkeys; nothing runs while it is false.
        /// </summary>
        private bool showDebug = false;
        /// <summary>
        /// Latest report text; it is written only by UpdateDebugInfo and read by OnGUI and by the
        /// F9 copy.
        /// </summary>
        private string debugInfo = "";
        private float lastUpdateTime = 0f;
        /// <summary>
        /// Seconds between automatic refreshes, compared against Time.time.
        /// </summary>
        private float updateInterval = 0.5f;
        /// <summary>
        /// Set by F9; together with reportCopiedTime it swaps the footer text for 3 seconds.
        /// </summary>
        private bool reportCopied;
        private float reportCopiedTime;
        /// <summary>
        /// Created lazily in OnGUI because GUI.skin can only be read during a GUI call.
        /// </summary>
        private GUIStyle boxStyle;
        private GUIStyle labelStyle;

        void Update()
        {
            var keyboard = Keyboard.current;
            // Without an active keyboard device no hotkey can be read, so the whole frame is
            // skipped.
            if (keyboard == null) return;

            // F8 切换显示
            if (keyboard.f8Key.wasPressedThisFrame)
            {
                showDebug = !showDebug;
                // Rebuilds immediately on opening so the panel never shows stale or empty text for
                // the first half second.
                if (showDebug) UpdateDebugInfo();
            }
            
            // F9 复制到剪贴板
            if (keyboard.f9Key.wasPressedThisFrame && showDebug)
            {
                // Rebuilds before copying so the clipboard holds the current state rather than a
                // report up to 0.5 s old.
                UpdateDebugInfo();
                GUIUtility.systemCopyBuffer = debugInfo;
                reportCopied = true;
                reportCopiedTime = Time.time;
            }

            // 持续更新
            if (showDebug && (Time.time - lastUpdateTime > updateInterval))
            {
                UpdateDebugInfo();
                lastUpdateTime = Time.time;
            }
        }

        /// <summary>
        /// Rebuilds the whole report from scratch each call, querying engine state directly.
        /// </summary>
        private void UpdateDebugInfo()
        {
            var sb = new System.Text.StringBuilder();

            // === 质量设置 ===
            sb.AppendLine($"=== 质量设置 ===");
            // Indexes the names array with the current level, e.g. level 2 of "Low, Medium, High"
            // prints "High (2)".
            sb.AppendLine($"当前质量等级: {QualitySettings.names[QualitySettings.GetQualityLevel()]} ({QualitySettings.GetQualityLevel()})");
            sb.AppendLine($"VSync: {QualitySettings.vSyncCount}");
            sb.AppendLine($"Target FPS: {Application.targetFrameRate}");
            sb.AppendLine();

            // === URP Asset 设置 ===
            sb.AppendLine($"=== URP Asset ===");
            // Null when no pipeline is assigned or when it is not URP, which leads to the NULL
            // line below.
            var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp != null)
            {
                sb.AppendLine($"Asset Name: {urp.name}");
                sb.AppendLine($"Render Scale: {urp.renderScale}");
                sb.AppendLine($"HDR: {urp.supportsHDR}");
                sb.AppendLine($"MSAA: {urp.msaaSampleCount}");
                sb.AppendLine();

                // 主光源设置
                sb.AppendLine($"--- 主光源 (Main Light) ---");
                sb.AppendLine($"Rendering Mode: {urp.mainLightRenderingMode}");
                sb.AppendLine($"Shadows Supported: {urp.supportsMainLightShadows}");
                // The shadowmap resolution is printed only when main light shadows are enabled.
                if (urp.supportsMainLightShadows)
                {
                    sb.AppendLine($"Shadow Resolution: {urp.mainLightShadowmapResolution}");
                }
                sb.AppendLine();

                // 额外光源设置
                sb.AppendLine($"--- 额外光源 (Additional Lights) ---");
                sb.AppendLine($"Rendering Mode: {urp.additionalLightsRenderingMode}");
                sb.AppendLine($"Per Object Limit: {urp.maxAdditionalLightsCount}");
                sb.AppendLine($"Shadows Supported: {urp.supportsAdditionalLightShadows}");
                sb.AppendLine();
                
                // 阴影设置
                sb.AppendLine($"--- 阴影设置 ---");
                sb.AppendLine($"Shadow Distance: {urp.shadowDistance}");
                sb.AppendLine($"Cascade Count: {urp.shadowCascadeCount}");
                sb.AppendLine($"Soft Shadows: {urp.supportsSoftShadows}");
            }
            else
            {
                sb.AppendLine("URP Asset: NULL (未找到!)");
            }
            sb.AppendLine();

            // === RenderSettings ===
            sb.AppendLine($"=== RenderSettings ===");
            sb.AppendLine($"Ambient Mode: {RenderSettings.ambientMode}");
            sb.AppendLine($"Ambient Color: {RenderSettings.ambientLight}");
            sb.AppendLine($"Ambient Intensity: {RenderSettings.ambientIntensity}");
            sb.AppendLine($"Fog: {RenderSettings.fog}");
            if (RenderSettings.sun != null)
            {
                sb.AppendLine($"Sun Light: {RenderSettings.sun.name} (Intensity: {RenderSettings.sun.intensity})");
            }
            else
            {
                sb.AppendLine($"Sun Light: NULL");
            }
            sb.AppendLine();

            // === 场景光源统计 ===
            sb.AppendLine($"=== 场景光源 ===");
            // Passing true includes lights on inactive objects, so they show up in the disabled
            // count.
            var allLights = FindObjectsOfType<Light>(true);
            int directional = 0, point = 0, spot = 0, disabled = 0;
            Light brightestLight = null;
            float maxIntensity = 0;
            
            foreach (var l in allLights)
            {
                // A light counts as disabled if either its GameObject is inactive in the hierarchy
                // or the component itself is turned off.
                if (!l.gameObject.activeInHierarchy || !l.enabled)
                {
                    disabled++;
                    continue;
                }
                // Only the three listed types are tallied, so active lights of other types raise
                // the total but none of these counters.
                switch (l.type)
                {
                    case LightType.Directional: directional++; break;
                    case LightType.Point: point++; break;
                    case LightType.Spot: spot++; break;
                }
                // The comparison is strict and starts from 0, so a light of intensity 0 is never
                // chosen; on ties the first light found wins.
                if (l.intensity > maxIntensity)
                {
                    maxIntensity = l.intensity;
                    brightestLight = l;
                }
            }
            // Active is derived as total minus disabled, e.g. 10 lights with 3 disabled prints 7
            // active.
            sb.AppendLine($"总数: {allLights.Length} (活跃: {allLights.Length - disabled}, 禁用: {disabled})");
            sb.AppendLine($"Directional: {directional}, Point: {point}, Spot: {spot}");
            // If no active light has positive intensity, the brightest-light section is left out
            // entirely.
            if (brightestLight != null)
            {
                sb.AppendLine($"最亮光源: {brightestLight.name}");
                sb.AppendLine($"  Type: {brightestLight.type}, Intensity: {brightestLight.intensity}");
                sb.AppendLine($"  Color: {brightestLight.color}");
                sb.AppendLine($"  Shadows: {brightestLight.shadows}");
                sb.AppendLine($"  Render Mode: {brightestLight.renderMode}");
            }
            sb.AppendLine();
            
            // === 系统信息 ===
            sb.AppendLine($"=== 系统信息 ===");
            sb.AppendLine($"Graphics API: {SystemInfo.graphicsDeviceType}");
            sb.AppendLine($"Graphics Device: {SystemInfo.graphicsDeviceName}");
            sb.AppendLine($"Shader Level: {SystemInfo.graphicsShaderLevel}");
            sb.AppendLine($"Color Space: {QualitySettings.activeColorSpace}");
            sb.AppendLine($"Platform: {Application.platform}");
            sb.AppendLine($"Is Editor: {Application.isEditor}");

            debugInfo = sb.ToString();
        }

        void OnGUI()
        {
            if (!showDebug) return;

            // Both styles are built once and reused across later OnGUI calls.
            if (boxStyle == null)
            {
                boxStyle = new GUIStyle(GUI.skin.box);
                // A 2x2 black texture at 85% opacity gives the box a semi-transparent background.
                boxStyle.normal.background = MakeTexture(2, 2, new Color(0f, 0f, 0f, 0.85f));
            }
            
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label);
                labelStyle.fontSize = 14;
                labelStyle.normal.textColor = Color.white;
                labelStyle.richText = true;
            }

            float width = 500;
            float height = 780;
            // Anchors the panel 10 px from the right edge, e.g. a 1920-wide screen gives x = 1410.
            float x = Screen.width - width - 10;
            float y = 10;

            GUI.Box(new Rect(x, y, width, height), "", boxStyle);
            // The label is 70 px shorter than the box, leaving room for the 45 px footer strip.
            GUI.Label(new Rect(x + 10, y + 10, width - 20, height - 70), debugInfo, labelStyle);
            
            // 底部提示栏
            GUI.Box(new Rect(x, y + height - 45, width, 45), "", boxStyle);
            string helpText = "<color=yellow>F8 关闭 | 1-6 切换画质 | F9 复制报告</color>";
            // Shows the confirmation for 3 seconds after F9; after that the normal help text
            // returns without resetting the flag.
            if (reportCopied && (Time.time - reportCopiedTime) < 3f)
            {
                helpText = "<color=lime>>>> 已复制到剪贴板! Ctrl+V 粘贴 <<<</color>";
            }
            GUI.Label(new Rect(x + 10, y + height - 28, width - 20, 25), helpText, labelStyle);
        }

        /// <summary>
        /// Fills width*height pixels with one colour; Apply uploads them so the texture can be
        /// drawn.
        /// </summary>
        private Texture2D MakeTexture(int width, int height, Color color)
        {
            Color[] pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pixels);
            result.Apply();
            return result;
        }

        // 额外的调试功能：切换URP Quality
        void LateUpdate()
        {
            // Runs after Update in the same frame, so pressing a digit in the frame F8 opens the
            // panel already takes effect.
            if (!showDebug) return;
            
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            
            // 1~6 切换 Quality Level
            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
            {
                // Each key is guarded by the count of defined levels, so a key whose level does
                // not exist does nothing.
                if (QualitySettings.names.Length > 0)
                {
                    // The second argument asks Unity to also apply expensive changes such as
                    // anti-aliasing, not just the cheap ones.
                    QualitySettings.SetQualityLevel(0, true);
                    // Rebuilds right away so the panel reflects the new level without waiting for
                    // the timed refresh.
                    UpdateDebugInfo();
                }
            }
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
            {
                if (QualitySettings.names.Length > 1)
                {
                    QualitySettings.SetQualityLevel(1, true);
                    UpdateDebugInfo();
                }
            }
            if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame)
            {
                if (QualitySettings.names.Length > 2)
                {
                    QualitySettings.SetQualityLevel(2, true);
                    UpdateDebugInfo();
                }
            }
            if (keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame)
            {
                if (QualitySettings.names.Length > 3)
                {
                    QualitySettings.SetQualityLevel(3, true);
                    UpdateDebugInfo();
                }
            }
            if (keyboard.digit5Key.wasPressedThisFrame || keyboard.numpad5Key.wasPressedThisFrame)
            {
                if (QualitySettings.names.Length > 4)
                {
                    QualitySettings.SetQualityLevel(4, true);
                    UpdateDebugInfo();
                }
            }
            if (keyboard.digit6Key.wasPressedThisFrame || keyboard.numpad6Key.wasPressedThisFrame)
            {
                if (QualitySettings.names.Length > 5)
                {
                    QualitySettings.SetQualityLevel(5, true);
                    UpdateDebugInfo();
                }
            }
        }
    }
}
