/*
 * Tests which license gate the plugin registers and that both gates refuse to run a feature. The
 * offline manager is checked with License.lic missing, blank or undecryptable in the plugin
 * folder. For each refused call it must raise LicenseErrorOccurred with the matching error type.
 * The online manager's sign-in prompt returns null, and the manager must prompt once per call and
 * run nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AcadPlotting;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    public class AuthorizationGateTests
    {
        [Fact]
        public void OfflineSetting_RegistersTheOfflineManager()
        {
            PluginLoadTests.NewPluginFolder(c => c.UseOfflineAuthentication = true);
            // Its error handler shows a WPF message box, which Mono cannot run; the license checks
            // are run on a manager of the same class below.
            Assert.IsType<OfflineAuthorizationManager>(new AcadPlugin().RegisterAuthorizationManagerEvents());
        }

        [Theory]
        [InlineData(null, LicenseErrorType.FileNotFound)]
        [InlineData(" \n", LicenseErrorType.FileEmpty)]
        [InlineData("U2lnbmVkTGljZW5zZQ==", LicenseErrorType.DecryptFailed)]
        public void OfflineManager_RefusesEveryLicenseHere(string license, LicenseErrorType expected)
        {
            PluginLoadTests.NewPluginFolder(c => c.UseOfflineAuthentication = true);
            // For the null row no file is written, which gives FileNotFound. The other rows are
            // written as License.lic under Config.ApplicationPath.
            if (license != null) File.WriteAllText(Path.Combine(Config.ApplicationPath, "License.lic"), license);
            var manager = new OfflineAuthorizationManager();
            var errors = new List<LicenseErrorType>();
            manager.LicenseErrorOccurred += (sender, e) => errors.Add(e.ErrorType);
            bool ran = false;

            Assert.False(manager.ExecuteOnlyUser(() => ran = true, Enum_Type_FeatureKey.Chat));
            Assert.False(manager.ExecuteAuthenticatedUser(() => ran = true));
            Assert.False(ran);
            // One error comes from ExecuteOnlyUser and one from ExecuteAuthenticatedUser, each of
            // the row's expected type.
            Assert.Equal(new List<LicenseErrorType> { expected, expected }, errors);
        }

        [Fact]
        public void OnlineManager_WithoutASignedInUser_Refuses()
        {
            PluginLoadTests.NewPluginFolder(c => c.UseOfflineAuthentication = false);
            int prompts = 0;
            var manager = new OnlineAuthorizationManager { SignInPrompt = () => { prompts++; return null; } };
            bool ran = false;

            Assert.False(manager.ExecuteOnlyUser(() => ran = true, Enum_Type_FeatureKey.Chat));
            Assert.False(manager.ExecuteAuthenticatedUser(() => ran = true));
            Assert.False(ran);
            // The prompt returns null each time, so each of the two refused calls asks exactly
            // once.
            Assert.Equal(2, prompts);
        }
    }
}
