/*
 * Contracts that the CAD-specific plugins implement for core code. They cover authorization,
 * picking values from the drawing, UI interaction scopes, LISP hosting, observing toolbox
 * cancellation and lifecycle, splash display and directory table generation. Several methods
 * return IDisposable, which marks the scope or subscription that the caller ends by disposing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.DataClass;

namespace EplotPlugin_Cad_Core.Interface
{
    /// <summary>登录与授权检查：通过时才执行 action</summary>
    public interface IAuthorizationManager
    {
        /// <summary>
        /// The bool result tells the caller whether the check passed and the action ran.
        /// </summary>
        bool ExecuteOnlyUser(Action action, Enum_Type_FeatureKey featureKey);

        bool ExecuteAuthenticatedUser(Action action);
    }

    /// <summary>从图面拾取属性</summary>
    public interface IEntityPropertyPick
    {
        /// <summary>
        /// Each pick method shows the prompt and returns the value as a float.
        /// </summary>
        float PickDistance(string prompt);
        float PickTextHeight(string prompt);
        float PickTextScaleFactor(string prompt);
    }

    /// <summary>窗体与 CAD 编辑器之间的交互上下文</summary>
    public interface IUiInteractionService
    {
        /// <summary>
        /// Binds the editor and parent window for the lifetime of the returned object.
        /// </summary>
        IDisposable UseContext(object editor, object parentWindow);

        IUiInteractionToken BeginInteraction();
    }

    public interface IUiInteractionToken : IDisposable
    {
    }

    /// <summary>AI 工作流与 LISP 执行宿主</summary>
    public interface IAiLispHost
    {
        /// <summary>
        /// Takes the LISP file path plus load arguments as a string, and can be cancelled.
        /// </summary>
        Task SendLispToCadAsync(string lispFilePath, string loadArguments, CancellationToken cancellationToken);

        void VerifyTrustedFolder(string folderPath);
    }

    public interface IToolboxLispCancellationObserver
    {
        /// <summary>
        /// The callback runs on cancellation; the returned object ends the observation when
        /// disposed.
        /// </summary>
        IDisposable ObserveToolboxCancellation(Action onCancelled);
    }

    public interface IToolboxLispLifecycleObserver
    {
        IDisposable ObserveToolboxLispLifecycle(Action<ToolboxLispLifecycleSignal> onSignal);
    }

    /// <summary>
    /// Ended, Cancelled and DocumentDestroyed are the three ways a toolbox LISP run can stop.
    /// </summary>
    public enum ToolboxLispLifecycleSignal
    {
        Ended,
        Cancelled,
        DocumentDestroyed,
    }

    /// <summary>
    /// Marker interface with no members.
    /// </summary>
    public interface IShadePlotTypeConverter
    {
    }

    /// <summary>加载提示</summary>
    public interface ICustomSplashManager
    {
    }

    /// <summary>图纸目录生成：rows 以列的 ColumnText 为键</summary>
    public interface IDrawingDirectoryGenerator
    {
        /// <summary>
        /// Each row is a dictionary keyed by a column's ColumnText; the bool reports whether
        /// generation succeeded.
        /// </summary>
        bool Generate(TemplateDefinition template, List<Dictionary<string, string>> rows);
    }
}
