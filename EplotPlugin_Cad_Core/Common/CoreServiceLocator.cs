/*
 * Holds one process-wide instance of each core service. The CAD-specific plugin sets them at
 * startup through the Register methods, and any code reads them through the static properties.
 * Each property stays null until its Register method runs, and a later registration replaces the
 * earlier one. ExcelTableWriter alone is created here and has no Register method.
 */
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common.CadToExcel;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// Core 服务定位：CAD 插件启动时注册各实现
    /// </summary>
    public static class CoreServiceLocator
    {
        /// <summary>
        /// The setters are private, so the Register methods below are the only way to assign these
        /// services.
        /// </summary>
        public static AbstractFactory Factory { get; private set; }
        public static AbstractCadTableToXlsxDetector CadTableOperation { get; private set; }
        public static AbstractCadTableBuilder TableBuilder { get; private set; }
        public static ICustomSplashManager CustomSplashManager { get; private set; }
        public static IDrawingDirectoryGenerator DrawingDirectoryGenerator { get; private set; }
        public static IEntityPropertyPick EntityPropertyPick { get; private set; }
        public static IAuthorizationManager AuthorizationManager { get; private set; }
        public static CommandFactory CommandFactory { get; private set; }
        public static IUiInteractionService UiInteractionService { get; private set; }

        /// <summary>Core 自带的 xlsx 写入</summary>
        public static ExcelTableWriter ExcelTableWriter { get; } = new ExcelTableWriter();

        /// <summary>
        /// The Register methods do not check for null, so passing null clears the service.
        /// </summary>
        public static void RegisterFactory(AbstractFactory factory) => Factory = factory;
        public static void RegisterCadTableOperation(AbstractCadTableToXlsxDetector operation) => CadTableOperation = operation;
        public static void RegisterTableBuilder(AbstractCadTableBuilder builder) => TableBuilder = builder;
        public static void RegisterCustomSplashManager(ICustomSplashManager manager) => CustomSplashManager = manager;
        public static void RegisterDrawingDirectoryGenerator(IDrawingDirectoryGenerator generator) => DrawingDirectoryGenerator = generator;
        public static void RegisterEntityPropertyPick(IEntityPropertyPick pick) => EntityPropertyPick = pick;
        public static void RegisterAuthorizationManager(IAuthorizationManager manager) => AuthorizationManager = manager;
        public static void RegisterCommandFactory(CommandFactory factory) => CommandFactory = factory;
        public static void RegisterUiInteractionService(IUiInteractionService service) => UiInteractionService = service;
    }
}
