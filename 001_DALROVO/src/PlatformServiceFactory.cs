using System;
using UnityEngine;

namespace DALROVO
{
    public static class PlatformServiceFactory
    {
        // 全局平台服务单例
        private static IPlatformService _instance;
        private const string PerfAuditCommandLineFlag = "--pob-perf-audit";
        private const string PerfAuditEnvironmentFlag = "POB_PERF_AUDIT";
        private const string IdleModeAuditCommandLineFlag = "--pob-idlemode-audit";
        private const string IdleModeAuditEnvironmentFlag = "POB_IDLEMODE_AUDIT";
        private const string AnalyticsV2SmokeCommandLineFlag = "--pob-analytics-v2-smoke";
        private const string CandidateStartupSmokeCommandLineFlag = "--pob-candidate-startup-smoke";
        private const string SteamServiceTypeName = "DALROVO.Platform.Steam.SteamPlatformService, Game";

        public static IPlatformService Instance
        {
            get
            {
                // 如果已经创建，直接返回
                if (_instance != null)
                {
                    return _instance;
                }
                // 否则调用内部方法创建
                _instance = CreateService();
                return _instance;
            }
        }

        private static IPlatformService CreateService()
        {
            if (IsMobilePlatform())
            {
                return new NullPlatformService();
            }

            if (IsPerfAuditMode())
            {
                return new NullPlatformService();
            }

            try
            {
                Type type = Type.GetType(SteamServiceTypeName);
                if (type != null && typeof(IPlatformService).IsAssignableFrom(type))
                {
                    return (IPlatformService)Activator.CreateInstance(type);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[PlatformServiceFactory] Steam platform service unavailable: {ex.Message}");
            }

            return new NullPlatformService();
        }

        private static bool IsMobilePlatform()
        {
#if UNITY_ANDROID || UNITY_EDITOR && UNITY_ANDROID
            return true;
#elif UNITY_IOS || UNITY_EDITOR && UNITY_IOS
            return true;
#else
            return false;
#endif
        }

        private static bool IsPerfAuditMode()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], PerfAuditCommandLineFlag, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(args[i], IdleModeAuditCommandLineFlag, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(args[i], AnalyticsV2SmokeCommandLineFlag, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(args[i], CandidateStartupSmokeCommandLineFlag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return IsTruthyAuditEnvironment(PerfAuditEnvironmentFlag) ||
                   IsTruthyAuditEnvironment(IdleModeAuditEnvironmentFlag);
        }

        private static bool IsTruthyAuditEnvironment(string name)
        {
            string value = System.Environment.GetEnvironmentVariable(name);
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
