/*
 * UseContext binds an AutoCAD Editor and a WPF parent window to the current thread.
 * BeginInteraction later starts an editor user interaction on that window and returns a token that
 * ends it on disposal. The pair lives in a ThreadLocal, so BeginInteraction must run on the thread
 * that called UseContext and before the returned scope is disposed; otherwise it throws.
 */
using System;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.EditorInput;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Interface;

namespace AcadPlotting
{
    /// <summary>
    /// 基于 AutoCAD DevExpress 的上下文感知 UI 交互服务实现
    /// </summary>
    public class UiInteractionService : IUiInteractionService
    {
        /// <summary>
        /// 将window快照缓冲在线程上下文中（防止Task中断线程后window可能找不到）
        /// </summary>
        private static readonly ThreadLocal<Tuple<Editor, Window>> _context = new ThreadLocal<Tuple<Editor, Window>>();

        public UiInteractionService()
        {
        }

        public IDisposable UseContext(object editor, object parentWindow)
        {
            var ed = editor as Editor;
            var window = parentWindow as Window;

            _context.Value = new Tuple<Editor, Window>(ed, window);
            return new ContextScope();
        }

        public IUiInteractionToken BeginInteraction()
        {
            var ctx = _context.Value;
            if (ctx == null || ctx.Item1 == null || ctx.Item2 == null)
            {
                throw new InvalidOperationException("业务调用失败：未检测到当前调用源窗体的 UI 交互上下文。");
            }
            var interaction = ctx.Item1.StartUserInteraction(ctx.Item2);
            return new EditorInteractionToken(interaction);
        }

        /// <summary>
        /// 上下文生命周期作用域追踪器
        /// </summary>
        private class ContextScope : IDisposable
        {
            public void Dispose()
            {
                // Scopes do not nest: disposing clears the pair for the current thread rather than
                // restoring an earlier one.
                _context.Value = null;
            }
        }
    }
}
