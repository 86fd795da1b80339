/*
 * Posts the user name and password to the login endpoint. The result is kept only when the reply
 * reports success and carries user data with a non-empty token; any other reply becomes null.
 */
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.Common;

namespace EplotPlugin_Cad_ViewPlus.Net.ViewModels
{
    /// <summary>
    /// 通过服务端登录
    /// </summary>
    public static class SignInService
    {
        /// <summary>服务端返回成功且带 token 时返回用户，否则为 null</summary>
        public static async Task<SignedInUser> SignInAsync(string userName, string password)
        {
            ApiResponse<SignedInUser> response = await EplotClient.PostAsync<SignedInUser>("api/auth/login", new { userName, password });
            return Accept(response);
        }

        public static SignedInUser Accept(ApiResponse<SignedInUser> response)
        {
            // A null response counts as a failed sign-in rather than an error.
            if (response == null || !response.Success || response.Data == null || string.IsNullOrEmpty(response.Data.Token))
            {
                return null;
            }
            return response.Data;
        }
    }
}
