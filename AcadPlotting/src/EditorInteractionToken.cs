/*
 * Wraps the EditorUserInteraction that Editor.StartUserInteraction returns, so callers can end it
 * through IDisposable.
 */
using Autodesk.AutoCAD.EditorInput;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;

namespace AcadPlotting
{
    /// <summary>
    /// Acad2025 的异步 UI 交互令牌
    /// </summary>
    public class EditorInteractionToken : IUiInteractionToken
    {
        private readonly EditorUserInteraction _userInteraction;

        public EditorInteractionToken(EditorUserInteraction userInteraction)
        {
            _userInteraction = userInteraction;
        }

        /// <summary>
        /// 释放 Editor 交互占用，强制交还线程控制权给主线程
        /// </summary>
        public void Dispose()
        {
            // The null check lets a token built around null be disposed without error.
            _userInteraction?.Dispose();
        }
    }
}
