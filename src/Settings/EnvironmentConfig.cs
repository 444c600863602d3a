/*
 * Resolves which launcher environment to run under and builds its manifest settings.
 * GetCurrentConfig reads the LAUNCHER_ENV variable through GetCurrentEnvironment and passes the
 * result to GetConfig. In GetConfig, a non-empty BuildConfig.ManifestUrl overrides the
 * per-environment table. In that table, only the Local entry carries local manifest and
 * application paths, and the other entries carry a remote base URL.
 */
using System;

namespace PelvaVex.Settings
{
    public record EnvironmentConfig(
        LauncherEnvironment Environment,
        string ManifestBaseUrl,
        string? LocalManifestPath = null,
        string? LocalApplicationPath = null)
    {
        /// <summary>
        /// 获取当前环境配置
        /// </summary>
        public static LauncherEnvironment GetCurrentEnvironment()
        {
            var envVar = System.Environment.GetEnvironmentVariable("LAUNCHER_ENV");
            // Parsing ignores case, so "staging" and "STAGING" both select Staging. An unset,
            // empty or unrecognised value falls through to Production, while numeric text can
            // parse to a value that names no member.
            if (!string.IsNullOrEmpty(envVar) && 
                Enum.TryParse<LauncherEnvironment>(envVar, true, out var env))
            {
                return env;
            }
            
            return LauncherEnvironment.Production;
        }

        /// <summary>
        /// 获取环境配置
        /// </summary>
        public static EnvironmentConfig GetConfig(LauncherEnvironment environment)
        {
            // A build-supplied URL wins for every environment, Local included, and the result then
            // has no local paths. So IsLocal can be true while LocalManifestPath is null.
            string? buildConfigUrl = BuildConfig.ManifestUrl;
            if (!string.IsNullOrEmpty(buildConfigUrl))
            {
                return new EnvironmentConfig(environment, buildConfigUrl);
            }

            // Any value outside the four named members, such as a parsed number, throws
            // ArgumentOutOfRangeException here.
            return environment switch
            {
                LauncherEnvironment.Local => new EnvironmentConfig(
                    LauncherEnvironment.Local,
                    ManifestBaseUrl: "", // Not used for local
                    LocalManifestPath: "LocalData",
                    LocalApplicationPath: "LocalData/Application"
                ),
                
                LauncherEnvironment.Development => new EnvironmentConfig(
                    LauncherEnvironment.Development,
                    ManifestBaseUrl: "https://dev-cdn.example.com/manifests"
                ),
                
                LauncherEnvironment.Staging => new EnvironmentConfig(
                    LauncherEnvironment.Staging,
                    ManifestBaseUrl: "https://staging-cdn.example.com/manifests"
                ),
                
                LauncherEnvironment.Production => new EnvironmentConfig(
                    LauncherEnvironment.Production,
                    ManifestBaseUrl: "https://cdn.example.com/manifests"
                ),
                
                _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, null)
            };
        }

        /// <summary>
        /// 获取当前环境的配置
        /// </summary>
        public static EnvironmentConfig GetCurrentConfig()
        {
            return GetConfig(GetCurrentEnvironment());
        }

        /// <summary>
        /// 检查是否为本地开发环境
        /// </summary>
        public bool IsLocal => Environment == LauncherEnvironment.Local;

        /// <summary>
        /// 检查是否需要认证
        /// </summary>
        public bool RequiresAuth => Environment switch
        {
            LauncherEnvironment.Development => true,
            LauncherEnvironment.Staging => true,
            LauncherEnvironment.Production => false, // Production 可能不需要认证
            _ => false
        };
    }
}
