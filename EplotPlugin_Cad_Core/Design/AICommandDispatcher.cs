/*
 * Turns a message from the AI assistant page into a call on CommandFactory by looking up a fixed
 * table of names. Unknown messages are logged at debug level and ignored, and nothing is thrown.
 */
using System;
using System.Collections.Generic;
using EplotPlugin_Cad_Core.Common;

namespace EplotPlugin_Cad_Core.Design
{
    /// <summary>
    /// AI 助手网页发来的消息：EplotAICommand_ 之后的名称（如 "PrintBatchPdf"）调用命令工厂的同名成员，其它消息记日志后忽略
    /// </summary>
    public static class AICommandDispatcher
    {
        /// <summary>
        /// Keys carry no prefix and use the default ordinal, case-sensitive comparer.
        /// "PrintBatchPdf" matches, but "EplotAICommand_PrintBatchPdf" or "printbatchpdf" is
        /// ignored, so callers must strip the prefix first.
        /// </summary>
        private static readonly Dictionary<string, Action<CommandFactory>> Commands = new Dictionary<string, Action<CommandFactory>>
        {
            ["PrintCurrentPdf"] = factory => factory.EplotAICommand_PrintCurrentPdf(),
            ["PrintCurrentDwf"] = factory => factory.EplotAICommand_PrintCurrentDwf(),
            ["PrintCurrentReal"] = factory => factory.EplotAICommand_PrintCurrentReal(),
            ["PrintSelectionPdf"] = factory => factory.EplotAICommand_PrintSelectionPdf(),
            ["PrintSelectionDwf"] = factory => factory.EplotAICommand_PrintSelectionDwf(),
            ["PrintSelectionReal"] = factory => factory.EplotAICommand_PrintSelectionReal(),
            ["PrintBatchPdf"] = factory => factory.EplotAICommand_PrintBatchPdf(),
            ["PrintBatchDwf"] = factory => factory.EplotAICommand_PrintBatchDwf(),
        };

        public static void Dispatch(CommandFactory factory, string message)
        {
            if (message == null || !Commands.TryGetValue(message, out Action<CommandFactory> command))
            {
                // A null message is logged with an empty name after the prefix text.
                Singleton<Logger>.Instance.Debug("忽略 AI 助手消息：" + message);
                return;
            }
            // The command runs synchronously on the caller's thread; any exception it throws
            // reaches the caller.
            command(factory);
        }
    }
}
