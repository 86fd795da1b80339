/*
 * Gates actions on a user signed in to the server. EnsureSignedIn calls the SignInPrompt delegate
 * only when no user with a token is held, and it keeps the returned user for later calls. Each
 * Execute method runs its action only after that succeeds, and ExecuteOnlyUser also requires the
 * feature key's name in the user's feature list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 服务端登录后的用户
    /// </summary>
    public class SignedInUser
    {
        public string Token { get; set; }
        public List<string> Features { get; set; } = new List<string>();
    }

    /// <summary>
    /// 在线授权：仅对通过服务端登录的用户执行；未登录时先请求登录（SignInPrompt，由登录窗体提供）
    /// </summary>
    public class OnlineAuthorizationManager : IAuthorizationManager
    {
        /// <summary>弹出登录，返回登录后的用户，取消或失败为 null</summary>
        public Func<SignedInUser> SignInPrompt { get; set; }

        public SignedInUser User { get; private set; }

        public bool ExecuteOnlyUser(Action action, Enum_Type_FeatureKey featureKey)
        {
            // The feature key is matched by its enum member name, ignoring case.
            if (!EnsureSignedIn() || !User.Features.Contains(featureKey.ToString(), StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            action?.Invoke();
            return true;
        }

        public bool ExecuteAuthenticatedUser(Action action)
        {
            if (!EnsureSignedIn())
            {
                return false;
            }
            action?.Invoke();
            return true;
        }

        private bool EnsureSignedIn()
        {
            if (User == null || string.IsNullOrEmpty(User.Token))
            {
                SignedInUser user = null;
                try
                {
                    // A null prompt leaves user null, so sign-in fails without throwing. An
                    // exception from the prompt is logged and treated like a cancelled sign-in.
                    user = SignInPrompt?.Invoke();
                }
                catch (Exception ex)
                {
                    Design.Singleton<Logger>.Instance.Error("登录失败：" + ex.Message);
                }
                // A user without a token is discarded, and any earlier User is kept.
                if (user != null && !string.IsNullOrEmpty(user.Token))
                {
                    User = user;
                }
            }
            return User != null && !string.IsNullOrEmpty(User.Token);
        }
    }
}
