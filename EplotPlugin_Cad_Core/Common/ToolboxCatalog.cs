/*
 * Fetches the toolbox tool list from the server's api/toolbox/tools endpoint as an ApiResponse
 * wrapping a list. Status and JSON handling are left to EplotClient.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.DataClass;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 工具箱目录：从服务端（Config.ServerUrl）读取工具列表
    /// </summary>
    public static class ToolboxCatalog
    {
        public static Task<ApiResponse<List<ToolboxToolInfo>>> GetToolsAsync(CancellationToken cancellationToken = default)
            => EplotClient.GetAsync<List<ToolboxToolInfo>>("api/toolbox/tools", cancellationToken);
    }
}
