/*
 * Base class for the plugin lifecycle. Initialize calls a fixed sequence of virtual startup steps,
 * and RunStep wraps each one so an exception is logged with the step name and the exception type.
 * Every step does nothing by default, so derived classes override only the steps they need.
 */
using System;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_Core.AbstractClass
{
    /// <summary>
    /// 插件启动流程：各步骤由具体 CAD 插件实现；某一步失败只记日志，后续步骤照常执行
    /// </summary>
    public abstract class EplotApplication
    {
        public virtual void Initialize()
        {
            // 配置最先加载，其余步骤都读取配置
            RunStep(nameof(LoadConfig), LoadConfig);
            // Because a failed step does not stop the sequence, later steps can run even when
            // LoadConfig threw.
            RunStep(nameof(GetPlotterPackPath), GetPlotterPackPath);
            RunStep(nameof(LoadTheme), LoadTheme);
            RunStep(nameof(InitService), InitService);
            RunStep(nameof(CheckSetUpPlotterSupport), CheckSetUpPlotterSupport);
            RunStep(nameof(SetSystemValue), SetSystemValue);
            RunStep(nameof(InstallFonts), InstallFonts);
            RunStep(nameof(LoadMenu), LoadMenu);
            RunStep(nameof(LoadRibbonPanel), LoadRibbonPanel);
            RunStep(nameof(CheckUpdate), CheckUpdate);
            RunStep(nameof(CheckUnReadUserMessage), CheckUnReadUserMessage);
        }

        /// <summary>
        /// name is used only in the log lines; callers pass nameof, so it always matches the method
        /// being run.
        /// </summary>
        private static void RunStep(string name, Action step)
        {
            try
            {
                step();
                Singleton<Logger>.Instance.Debug("启动步骤完成：" + name);
            }
            catch (Exception ex)
            {
                // The exception type name is logged together with the message, because the message
                // alone may not identify the failure.
                Singleton<Logger>.Instance.Error("启动步骤失败：" + name + "：" + ex.GetType().Name + "：" + ex.Message);
            }
        }

        public virtual void Terminate()
        {
        }

        public virtual void LoadConfig()
        {
        }

        public virtual void GetPlotterPackPath()
        {
        }

        public virtual void LoadTheme()
        {
        }

        public virtual void InitService()
        {
        }

        /// <summary>
        /// This is not part of Initialize's sequence, and it returns null unless overridden, so
        /// callers must handle the case of no manager.
        /// </summary>
        public virtual IAuthorizationManager RegisterAuthorizationManagerEvents()
        {
            return null;
        }

        public virtual void CheckSetUpPlotterSupport()
        {
        }

        public virtual void SetSystemValue()
        {
        }

        public virtual void InstallFonts()
        {
        }

        public virtual void LoadMenu()
        {
        }

        public virtual void LoadRibbonPanel()
        {
        }

        public virtual void CheckUpdate()
        {
        }

        public virtual void CheckUnReadUserMessage()
        {
        }
    }
}
