using System.Windows;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_ViewPlus.UI.Other
{
    public class AuthorizationPromptWindow : Window
    {
        public static IAuthorizationManager CreateManager()
        {
            return new OnlineAuthorizationManager();
        }
    }
}
