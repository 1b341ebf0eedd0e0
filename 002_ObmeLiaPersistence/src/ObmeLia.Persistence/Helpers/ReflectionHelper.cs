/*
 * Builds objects of a type known only at runtime by finding and invoking one of its public
 * constructors, and lists a type's public instance properties.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ObmeLia.Persistence.Helpers
{
    public static class ReflectionHelper
    {
        public static T CreateInstance<T>(Type t)
        {
            // Type.EmptyTypes picks the public parameterless constructor; if there is none, the
            // caller gets a NullReferenceException instead of a null result.
            var ctor = t.GetConstructor(Type.EmptyTypes);
            if (ctor == null)
            {
                throw new NullReferenceException("constructor is null");
            }

            return (T)ctor.Invoke(new object[] { });
        }

        public static T CreateInstance<T>(Type t, params object[] vs)
        {
            // The constructor is chosen from each argument's runtime type, so a null argument
            // throws here before any lookup.
            var types = vs.Select(obj => obj.GetType()).ToArray();
            var ctor = t.GetConstructor(types);
            if (ctor == null)
            {
                throw new NullReferenceException("constructor is null");
            }

            return (T)ctor.Invoke(vs);
        }

        public static PropertyInfo[] GetPublicProperties<T>()
        {
            return typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
        }
    }
}
