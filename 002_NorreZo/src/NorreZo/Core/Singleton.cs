/*
 * Lazily creates one shared instance for each closed generic type T. The Instance getter calls
 * CreateInstance on first use, which builds T with new() and sets IsCreate. ReleaseInstance clears
 * both, so the next access builds a fresh one.
 */
namespace NorreZo.Core
{
    public class Singleton<T> where T : new()
    {
        protected static T _instance;
        protected static bool IsCreate;

        public static T Instance
        {
            get
            {
                if (!IsCreate)
                {
                    CreateInstance();
                }

                return _instance;
            }
        }

        public static void CreateInstance()
        {
            if (IsCreate)
            {
                return;
            }

            IsCreate = true;
            _instance = new T();
        }

        public static void ReleaseInstance()
        {
            _instance = default;
            IsCreate = false;
        }
    }
}
