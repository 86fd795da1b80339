// 测试工程（Tests）可访问本程序集的 internal 类型
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
