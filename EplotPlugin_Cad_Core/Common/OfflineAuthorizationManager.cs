/*
 * Gates actions on a license file in the application folder. Both Execute methods run the action
 * only when the license check passes. Each failed check raises LicenseErrorOccurred with a reason
 * code and message, then returns false. The check tests for a missing file first, then a blank
 * file, and otherwise reports a decrypt failure.
 */
using System;
using System.IO;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// Reason codes for license failures. Of these, this class raises only FileNotFound, FileEmpty
    /// and DecryptFailed.
    /// </summary>
    public enum LicenseErrorType
    {
        FileNotFound,
        FileEmpty,
        DecryptFailed,
        LicenseInvalid,
        LicenseParseError,
        MachineCodeMismatch,
        NotYetValid,
        Expired,
        TimeSpoofingDetected,
        UsageSaveFailed,
        InvalidRoleType,
        OnlineFunctionNotAvailable,
    }

    public class LicenseErrorEventArgs : EventArgs
    {
        public LicenseErrorType ErrorType { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 离线授权：读取插件目录下的 License.lic；缺失、为空或无法解密时不通过，不执行 action
    /// </summary>
    public class OfflineAuthorizationManager : IAuthorizationManager
    {
        public event EventHandler<LicenseErrorEventArgs> LicenseErrorOccurred;

        public string LicenseFilePath => Path.Combine(Config.ApplicationPath, "License.lic");

        /// <summary>
        /// The feature key is not consulted here; the same check as in ExecuteAuthenticatedUser
        /// decides.
        /// </summary>
        public bool ExecuteOnlyUser(Action action, Enum_Type_FeatureKey featureKey)
        {
            return CheckLicense() && Run(action);
        }

        public bool ExecuteAuthenticatedUser(Action action)
        {
            return CheckLicense() && Run(action);
        }

        private static bool Run(Action action)
        {
            // Once the check has passed, a null action still counts as success.
            action?.Invoke();
            return true;
        }

        private bool CheckLicense()
        {
            if (!File.Exists(LicenseFilePath))
            {
                return Fail(LicenseErrorType.FileNotFound, "未找到授权文件：" + LicenseFilePath);
            }
            if (string.IsNullOrWhiteSpace(File.ReadAllText(LicenseFilePath)))
            {
                return Fail(LicenseErrorType.FileEmpty, "授权文件为空。");
            }
            // 没有解密密钥，授权内容无法解密
            return Fail(LicenseErrorType.DecryptFailed, "授权文件解密失败。");
        }

        /// <summary>
        /// Handlers run synchronously, before false is returned.
        /// </summary>
        private bool Fail(LicenseErrorType errorType, string message)
        {
            LicenseErrorOccurred?.Invoke(this, new LicenseErrorEventArgs { ErrorType = errorType, Message = message });
            return false;
        }
    }
}
