/*
 * Checks the server for a newer plugin version and installs it. CheckApplicatiionUpdate fetches
 * version data for the app name, compares it with the assembly version, and stores the record when
 * it is newer. DoUpdate then downloads that installer to the temp folder and starts it through the
 * shell, so it needs a successful prior check on the same instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using EplotPlugin_Cad_Core.Design;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 服务端上最新版本的信息
    /// </summary>
    public class VersionData
    {
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// 检查并安装插件更新
    /// </summary>
    public class EplotApplicationUpdater
    {
        private readonly string appName;
        /// <summary>
        /// Set only by a check that found a newer version, and read by DoUpdate.
        /// </summary>
        private VersionData latest;

        public EplotApplicationUpdater(string appName)
        {
            this.appName = appName;
        }

        /// <summary>插件当前版本</summary>
        public Version CurrentVersion => typeof(EplotApplicationUpdater).Assembly.GetName().Version;

        /// <summary>
        /// 服务端版本比插件新时返回 true，并填好 versionData
        /// </summary>
        public bool CheckApplicatiionUpdate(ref VersionData versionData)
        {
            ApiResponse<VersionData> response;
            try
            {
                // Blocks the caller until the request finishes. EplotClient's 30-second timeout
                // bounds the wait.
                response = EplotClient.GetAsync<VersionData>("api/app/version?app=" + Uri.EscapeDataString(appName)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // 服务不可达或未配置：只记日志，不打扰启动
                Singleton<Logger>.Instance.Error("检查更新失败：" + ex.Message);
                return false;
            }
            // A failed call, missing data or an unparsable version string all count as no update.
            if (response == null || !response.Success || response.Data == null || !Version.TryParse(response.Data.Version, out Version newest))
            {
                return false;
            }
            // Version compares part by part, so 1.10.0 is newer than 1.9.0.0. An equal version is
            // not an update.
            if (newest <= CurrentVersion)
            {
                return false;
            }
            // versionData is written only on this path, so on a false return the caller's value
            // stays as it was passed.
            versionData = response.Data;
            latest = response.Data;
            return true;
        }

        /// <summary>
        /// 下载最新版本的安装程序并启动
        /// </summary>
        public void DoUpdate()
        {
            if (latest == null || string.IsNullOrWhiteSpace(latest.DownloadUrl))
            {
                throw new InvalidOperationException("没有可安装的更新。");
            }
            byte[] installer = EplotClient.DownloadAsync(latest.DownloadUrl).GetAwaiter().GetResult();
            // For an absolute URL, the name comes from the URL path without any query, so a path
            // ending in /files/Setup.exe gives Setup.exe. A relative URL is used as it stands.
            string fileName = Path.GetFileName(new Uri(latest.DownloadUrl, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(latest.DownloadUrl).LocalPath : latest.DownloadUrl);
            // An empty name, such as from a URL ending in a slash, falls back to a fixed installer
            // name.
            string path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "EplotSetup.exe" : fileName);
            File.WriteAllBytes(path, installer);
            Singleton<Logger>.Instance.Debug("下载更新：" + path);
            // The installer is started through the shell, and the method returns without waiting
            // for it.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
    }
}
