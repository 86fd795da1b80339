/*
 * Data exchanged when toolbox tools are listed and run: a tool's catalogue entry, its LISP
 * implementation, the outcome of a run, events reported from LISP, and files exported by a run.
 * Protocol on the implementation decides whether the v1 runner or the v2 RPC runtime executes it.
 */
namespace EplotPlugin_Cad_Core.DataClass
{
    /// <summary>
    /// 工具箱中一个工具的 LISP 实现
    /// </summary>
    public class ToolboxExecutionImplementation
    {
        /// <summary>"eptool-lisp-rpc-v2" 走 RPC 运行时，其余走 v1</summary>
        public string Protocol { get; set; }
        /// <summary>脚本文件名（不含目录）</summary>
        public string FileName { get; set; }
        /// <summary>AutoLISP 脚本内容</summary>
        public string Script { get; set; }
        /// <summary>脚本入口函数名</summary>
        public string EntryFunction { get; set; }
    }

    /// <summary>
    /// 一次工具执行的结果
    /// </summary>
    public class ToolboxExecutionResult
    {
        /// <summary>
        /// Success and Cancelled are separate flags, so a cancelled run can be told apart from one
        /// that failed.
        /// </summary>
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Carries the execution id back so results can be matched to the run that produced them.
        /// </summary>
        public string ExecutionId { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// RPC 运行时由 LISP 上报的事件（EPLOT_RUNTIME_REPORT 的四个字符串）
    /// </summary>
    public class LispExecutionEvent
    {
        public string RequestId { get; set; }
        /// <summary>
        /// For v2 runs, progress arrives as events with EventType "progress" and the progress text
        /// in Payload.
        /// </summary>
        public string EventType { get; set; }
        public string Name { get; set; }
        public string Payload { get; set; }
    }

    /// <summary>
    /// 工具执行结果导出文件
    /// </summary>
    public class ToolboxExportFile
    {
        public string FileName { get; set; }
        /// <summary>
        /// The raw file bytes; FileName holds only the name.
        /// </summary>
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// 工具箱目录（api/toolbox/tools）中的一个工具
    /// </summary>
    public class ToolboxToolInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The executor version, which is passed on to CommandFactory's toolbox execution methods.
        /// </summary>
        public int ExecutorVersion { get; set; }
        /// <summary>默认运行参数（JSON）</summary>
        public string RuntimeParameterJson { get; set; }
        public ToolboxExecutionImplementation Implementation { get; set; }

        /// <summary>
        /// Returns Name, so list controls that show items through ToString display the tool's name.
        /// </summary>
        public override string ToString() => Name;
    }
}
