/*
 * Lazily resolves one shared component of type T per closed generic type: an existing scene
 * instance if there is one, otherwise a new GameObject carrying T, which is then kept across scene
 * loads.
 */
using UnityEngine;

namespace RoboSim
{
    public class SingletonMono<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T self;

        public static T instance
        {
            get
            {
                if (self == null)
                {
                    if (FindObjectsOfType(typeof (T)).Length > 0)
                    {
                        self = FindObjectOfType(typeof (T)) as T;
                    }
                    else
                    {
                        self = new GameObject().AddComponent<T>();
                        self.name = "(Singleton)" + typeof (T);
                    }
                    // Also applied to an instance found in the scene, so it survives scene changes
                    // too.
                    DontDestroyOnLoad(self.gameObject);
                }
                return self;
            }
        }
    }
}
