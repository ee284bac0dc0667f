/*
 * Rate-limits card-sourced particle effects for sources that follow player VFX settings.
 * ShouldPlay applies two gates in order. The intensity gate blocks card and card-synergy effects
 * when the VFX intensity setting is at or below 0.001. The per-key gate refuses a key that played
 * within the throttle interval, measured in real time. Last play times sit in one static
 * dictionary shared by all callers. While calls keep arriving, each pass of at least five seconds
 * removes up to 50 entries older than 60 seconds.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
public static class ParticleLimiter
{
    private static readonly Dictionary<string, float> lastPlayTimeDict = new Dictionary<string, float>();
    private static readonly List<string> keysToRecycle = new List<string>();
    /// <summary>
    /// Takes the interval from the current EffectsConfig, or the default when none is loaded. The
    /// clamp means a negative value acts as zero, and then every play is allowed.
    /// </summary>
    private static float ThrottleInterval => Mathf.Max(
        0f,
        ConfigInitSingleton<EffectsConfig>.Current
            ? ConfigInitSingleton<EffectsConfig>.Current.ParticleThrottleInterval
            : EffectsConfig.DefaultParticleThrottleInterval);
    private static float lastCleanupTime;
    private const float cleanupInterval = 5f; // 每5秒清理一次
    private const float expireDuration = 60f; // 60秒过期
    private const int batchSize = 50; // 每次最多处理50个

    private const float DisabledIntensityThreshold = 0.001f;

    /// <summary>
    /// The ignoreVFXIntensity flag skips only the intensity gate; the per-key throttle still
    /// applies.
    /// </summary>
    public static bool ShouldPlay(Core sourceCore, object spawnSource, string key, bool ignoreVFXIntensity = false)
    {
        if (IsBlockedByVFXIntensity(sourceCore, spawnSource, ignoreVFXIntensity))
            return false;
        return ShouldPlayAfterVFXGate(sourceCore, spawnSource, key);
    }

    public static bool IsBlockedByVFXIntensity(Core sourceCore, object spawnSource, bool ignoreVFXIntensity = false)
    {
        if (ignoreVFXIntensity)
            return false;

        if (!VFXSourcePolicy.UsesPlayerVFXSettings(sourceCore))
            return false;

        if (!(spawnSource is CardDataSO || spawnSource is CardSynergyDataSO))
            return false;

        // 视觉强度接近关闭时，直接屏蔽卡牌特效，
        // 避免堆积壳体与特效节点。
        return SettingPanel.VFXIntensity <= DisabledIntensityThreshold;
    }

    public static bool ShouldPlayAfterVFXGate(Core sourceCore, object spawnSource, string key)
    {
        if (!VFXSourcePolicy.UsesPlayerVFXSettings(sourceCore))
            return true;

        // 只对卡牌来源生成的粒子进行频率控制
        if (!(spawnSource is CardDataSO || spawnSource is CardSynergyDataSO))
            return true;

        return CanPlay(key);
    }

    private static bool CanPlay(string key)
    {
        // Real time since startup, so throttling is not affected by Time.timeScale.
        float now = Time.realtimeSinceStartup;
        float interval = ThrottleInterval;

        if (lastPlayTimeDict.TryGetValue(key, out float lastTime))
        {
            // With an interval of 0.1, a last play at 10.00 and a call at 10.05, the gap is 0.05,
            // so the call is rejected. The stored time is left as it is, so the window counts from
            // the last accepted play.
            if (now - lastTime < interval)
                return false;
        }

        // 延迟清理：每隔清理间隔清理一次过期条目
        if (now - lastCleanupTime > cleanupInterval)
        {
            CleanupOldEntries(now);
            lastCleanupTime = now;
        }

        lastPlayTimeDict[key] = now;
        return true;
    }

    private static void CleanupOldEntries(float now)
    {
        int cleanCount = 0;
        foreach (var kvp in lastPlayTimeDict)
        {
            if (now - kvp.Value > expireDuration)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                keysToRecycle.Add(kvp.Key);
                // Expired entries past the cap wait for a later pass.
                if (++cleanCount >= batchSize) break; // 限制每次清理数量
            }
        }

        foreach (string key in keysToRecycle)
        {
            lastPlayTimeDict.Remove(key);
        }
        keysToRecycle.Clear();
    }

    public static void Reset()
    {
        lastPlayTimeDict.Clear();
        keysToRecycle.Clear();
        // The next cleanup will wait a full interval from the moment of the reset.
        lastCleanupTime = Time.realtimeSinceStartup;
    }
}
}
