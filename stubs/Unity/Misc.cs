// Stand-in for the rest of UnityEngine that src or other stand-ins use: ScriptableObject and the UnityEngine.Events namespace.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            return instance;
        }
    }
}

// src only imports this namespace; across assemblies a namespace exists only with a type in it.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
