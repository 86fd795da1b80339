using System.Threading.Tasks;

namespace EplotPlugin_Cad_ViewPlus.UI.Other
{
    public static class StartupUnreadNotification
    {
        public static Task CheckAsync()
        {
            return Task.CompletedTask;
        }
    }
}
