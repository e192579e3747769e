using System;

namespace GiftBox.Common
{
    public class SingletonBase<T> where T : class, new()
    {
        private static readonly Lazy<T> LazyInstance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }
    }
}
