/*
 * Registers AutoCAD commands and AutoLISP functions for the plug-in. Each command forwards
 * straight to a method on CoreServiceLocator.CommandFactory, which is read at the time the command
 * runs. The four LISP functions read their arguments from a ResultBuffer, either hand them to
 * ToolboxLispResultBridge or ToolboxLispRpcBridge or check them locally, and catch every
 * exception. Each function ends by returning one text value, "OK" or "IGNORED", so the LISP caller
 * gets the same shape whatever happens.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using EplotPlugin_Cad_Core.Common;

namespace AcadPlotting;

/// <summary>
/// Command methods keep no state of their own. Those marked CommandFlags.NoHistory are kept out of
/// AutoCAD's repeat-last-command history.
/// </summary>
public class EplotCommands
{
    [CommandMethod("EPXLIN")]
    public void ImportXlsxTable() => CoreServiceLocator.CommandFactory.EplotImportXlsxToTable();

    [CommandMethod("EPXLOUT")]
    public void ExportXlsxTable() => CoreServiceLocator.CommandFactory.EplotExportXlsxFromTable();

    [CommandMethod("EPXLAREA")]
    public void ExportXlsxFromArea() => CoreServiceLocator.CommandFactory.EplotExportXlsxFromGraphics();

    [CommandMethod("EPHOME")]
    public void OpenHomePage() => CoreServiceLocator.CommandFactory.EplotOpenHomePage();

    [CommandMethod("EPUSER", CommandFlags.NoHistory)]
    public void OpenUserCenter() => CoreServiceLocator.CommandFactory.EplotOpenUserCenter();

    [CommandMethod("EPBATCH")]
    public void OpenBatchPrint() => CoreServiceLocator.CommandFactory.EplotOpenBatchPrint();

    [CommandMethod("EPWORK", CommandFlags.NoHistory)]
    public void OpenWorkspace() => CoreServiceLocator.CommandFactory.EplotOpenWorkspace();

    [CommandMethod("EPSETTING", CommandFlags.NoHistory)]
    public void OpenConfigSettings() => CoreServiceLocator.CommandFactory.EplotOpenConfigSettings();

    [CommandMethod("EPPLOT", CommandFlags.NoHistory)]
    public void OpenSinglePlot() => CoreServiceLocator.CommandFactory.EplotOpenSinglePlot();

    [CommandMethod("EPSPLIT", CommandFlags.NoHistory)]
    public void OpenSingleDwgSplit() => CoreServiceLocator.CommandFactory.EplotOpenSingleDWGSplit();

    [CommandMethod("EPMERGE", CommandFlags.NoHistory)]
    public void OpenDwgMerge() => CoreServiceLocator.CommandFactory.EplotOpenDwgMerge();

    [CommandMethod("EPFRAME")]
    public void PlotSelectedEntity() => CoreServiceLocator.CommandFactory.EplotPlotSelectedEntity();

    [CommandMethod("EPPRINTER", CommandFlags.NoHistory)]
    public void OpenSingleRealPrint() => CoreServiceLocator.CommandFactory.EplotOpenSingleRealPrint();

    [CommandMethod("EPAI", CommandFlags.NoHistory)]
    public void OpenAiLispAssistant() => CoreServiceLocator.CommandFactory.EplotAILispAssistant();

    [CommandMethod("EPTOOL", CommandFlags.NoHistory)]
    public void OpenToolbox() => CoreServiceLocator.CommandFactory.EplotOpenToolbox();

    [LispFunction("EPLOT_TOOLBOX_RESULT")]
    public static ResultBuffer CompleteToolboxResult(ResultBuffer args)
    {
        var success = false;
        try
        {
            // The null-conditional covers a call with no arguments at all, where args is null;
            // that path returns IGNORED.
            var values = args?.AsArray();
            if (values != null && values.Length >= 2)
            {
                var requestId = values[0].Value?.ToString();
                var result = values[1].Value?.ToString();
                success = ToolboxLispResultBridge.TryComplete(requestId, result);
            }
        }
        catch (System.Exception)
        {
            // Any exception, whether from reading the arguments or from the bridge, is turned into
            // IGNORED instead of reaching the LISP side as a .NET error.
            success = false;
        }

        // 使用非空 DXF 值返回（5005）。nil 在 AutoCAD .NET 中映射为 '()，
        // 与其他正常返回键的格式不一致会导致 LISP 端 cond 分支不稳定。
        return new ResultBuffer(new TypedValue(5005, success ? "OK" : "IGNORED"));
    }

    [LispFunction("EPLOT_TOOLBOX_PROGRESS")]
    public static ResultBuffer ReportToolboxProgress(ResultBuffer args)
    {
        var success = false;
        try
        {
            var values = args?.AsArray();
            if (values != null && values.Length >= 2)
            {
                // Same contract as the result function: the first value is the request id, the
                // second the progress text, and the bridge's return value decides OK.
                success = ToolboxLispResultBridge.TryProgress(values[0].Value?.ToString(), values[1].Value?.ToString());
            }
        }
        catch (System.Exception)
        {
            success = false;
        }

        return new ResultBuffer(new TypedValue(5005, success ? "OK" : "IGNORED"));
    }

    [LispFunction("EPLOT_RUNTIME_REPORT")]
    public static ResultBuffer ReportRuntime(ResultBuffer args)
    {
        // The catch block below is empty, so success keeps its last value; an exception thrown
        // inside TryReport therefore yields IGNORED.
        var success = false;
        try
        {
            var values = args?.AsArray();
            // Requires exactly four arguments, all with the same type code that the replies use.
            // For example, three strings plus a number fail here and never reach the bridge. The
            // type check also makes the later 'as string' casts non-null unless the value itself
            // is nil.
            if (values is { Length: 4 } && System.Array.TrueForAll(values, static value => value.TypeCode == 5005))
            {
                success = ToolboxLispRpcBridge.TryReport(values[0].Value as string, values[1].Value as string, values[2].Value as string, values[3].Value as string);
            }
        }
        catch (System.Exception)
        {
        }

        return new ResultBuffer(new TypedValue(5005, success ? "OK" : "IGNORED"));
    }

    [LispFunction("EPLOT_TOOLBOX_TRACE")]
    public static ResultBuffer ValidateToolboxTrace(ResultBuffer args)
    {
        // Only validates its input and changes no state. OK means the first value parses as a GUID
        // and the stage is 1 to 64 letters, digits, underscores or hyphens.
        var success = false;
        try
        {
            var values = args?.AsArray();
            if (values != null && values.Length >= 2)
            {
                var traceId = values[0].Value?.ToString();
                // A nil stage becomes empty, which fails the {1,64} length check. A stage such as
                // "render_2" passes, while "render 2" fails because of the space.
                var stage = values[1].Value?.ToString() ?? string.Empty;
                if (System.Guid.TryParse(traceId, out _) &&
                    System.Text.RegularExpressions.Regex.IsMatch(stage, "^[A-Za-z0-9_-]{1,64}$"))
                {
                    success = true;
                }
            }
        }
        catch (System.Exception)
        {
        }

        return new ResultBuffer(new TypedValue(5005, success ? "OK" : "IGNORED"));
    }

    [CommandMethod("EPHELP")]
    public void ShowHelp() => CoreServiceLocator.CommandFactory.EplotHelp();

    [CommandMethod("EPABOUT")]
    public void ShowAbout() => CoreServiceLocator.CommandFactory.EplotAbout();

    [CommandMethod("EPFEEDBACK")]
    public void ShowFeedbacks() => CoreServiceLocator.CommandFactory.EplotFeedbacks();

    [CommandMethod("EPDIRTPL")]
    public void OpenDirectoryTemplateConfig() => CoreServiceLocator.CommandFactory.EplotDirectoryTemplateConfigWindow();

    [CommandMethod("EPDIRGEN")]
    public void OpenDirectoryGenerateWindow() => CoreServiceLocator.CommandFactory.EplotDirectoryGenerateWindow();
}
