/*
 * Lazily creates one shared T for each closed generic type on first access, then keeps returning
 * it.
 */
namespace RoboSim
{
    public class SingletonObject<T> where T : class, new()
    {
        private static T self;

        public static T instance
        {
            get
            {
                if (self == null)
                {
                    self = new T();
                }

                return self;
            }
        }
    }
}
