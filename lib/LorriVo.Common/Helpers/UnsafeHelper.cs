using System;
using System.Reflection;

namespace LorriVo.Common.Helpers
{
    public static class UnsafeHelper
    {
        /// <summary>Whether <typeparamref name="T"/> is a primitive, an enum or a pointer (no
        /// references, known without reflection over fields).</summary>
        public static bool IsUnmanageType<T>() => typeof(T).IsPrimitive || typeof(T).IsEnum || typeof(T).IsPointer;

        /// <summary>Whether <paramref name="type"/> holds no references, looking through the fields
        /// of structures.</summary>
        public static bool IsUnmanageTypeSlow(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type.IsPointer)
                return true;
            if (!type.IsValueType)
                return false;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsUnmanageTypeSlow(field.FieldType))
                    return false;
            }
            return true;
        }
    }
}
