/*
 * Lazily creates one shared instance of T using double-checked locking. The setter replaces it
 * directly.
 */
namespace EplotPlugin_Cad_Core.Design
{
    /// <summary>
    /// 单例，Instance 可被整体替换（如加载配置时）
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static T instance;
        private static readonly object locker = new object();

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        // The check is repeated inside the lock so that two threads racing past
                        // the outer check create only one instance.
                        if (instance == null) instance = new T();
                    }
                }
                return instance;
            }
            // The assignment is not locked. Setting null makes the next read create a fresh T.
            set { instance = value; }
        }
    }
}
