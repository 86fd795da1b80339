/*
 * Reports one use of a module to the server on a thread-pool task, posting the module name and the
 * CAD type and version. A failure is logged at debug level instead of thrown.
 */
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 功能使用上报：后台发送，不阻塞命令，失败只记日志
    /// </summary>
    public static class ModuleInvokeSender
    {
        public static Task SendModuleMessage(Enum_Type_ModuleName moduleName)
        {
            Config config = Singleton<Config>.Instance;
            // The body is built before Task.Run, so it carries the config values as they were at
            // call time.
            var body = new { module = moduleName.ToString(), cadType = config.CadType, cadVersion = config.CadVersion };
            return Task.Run(async () =>
            {
                try
                {
                    await EplotClient.PostAsync<object>("api/usage/module", body).ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    Singleton<Logger>.Instance.Debug("模块上报失败：" + ex.Message);
                }
            });
        }
    }
}
