/*
 * Keeps a two-way map between task executor types and their string type ids, with one lock
 * guarding both dictionaries. Registering by Type checks that the type derives from
 * TaskExecutor<T> closed over itself, then invokes the generic overload by reflection. That
 * overload forces the type's static constructor so TaskExecutor<T>.TypeId is set before it is
 * stored. Unknown ids or types look up as null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using LorriVo.Common.Extensions;
using LorriVo.Common.Threading;
using LorriVo.Windows.Scheduling.Executors;

namespace LorriVo.Windows.Scheduling
{
    internal static class TaskExecutorTypeRegister
    {
        private static readonly Dictionary<string, Type> _typeDict = new Dictionary<string, Type>();
        private static readonly Dictionary<Type, string> _typeDictReversed = new Dictionary<Type, string>();
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Resolved on first use. Type.EmptyTypes picks the parameterless generic overload, not the
        /// one that takes a Type.
        /// </summary>
        private static readonly LazyTiny<MethodInfo> _genericMethodInfo = new LazyTiny<MethodInfo>(() =>
            typeof(TaskExecutorTypeRegister).GetMethod(nameof(RegisterTaskExecutorType), BindingFlags.Static | BindingFlags.Public,
                Type.DefaultBinder, Type.EmptyTypes, null), true);

        public static string[] RegisteredTaskExecutorTypeIds
        {
            get
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                lock (_syncLock)
                    return CollectionExtensions.ToArray<string>(_typeDict.Keys);
            }
        }

        public static Type[] RegisteredTaskExecutorTypes
        {
            get
            {
                lock (_syncLock)
                    return CollectionExtensions.ToArray<Type>(_typeDictReversed.Keys);
            }
        }

        public static void RegisterTaskExecutorType(Type type)
        {
            // Null or any type failing these checks makes the call a silent no-op.
            if (type == null || !type.IsSubclassOf(typeof(TaskExecutor)) || !type.IsSubclassOf(typeof(TaskExecutor<>).MakeGenericType(type)))
                return;
            _genericMethodInfo.Value.MakeGenericMethod(type).Invoke(null, null);
        }

        public static void RegisterTaskExecutorType<T>() where T : TaskExecutor<T>
        {
            Type type = typeof(T);
            // TypeId is read on the next line, so the static constructor that assigns it has to
            // have run first.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            string typeId = TaskExecutor<T>.TypeId;
            lock (_syncLock)
            {
                // A later registration with the same id or type replaces the earlier one.
                _typeDict[typeId] = type;
                _typeDictReversed[type] = typeId;
            }
        }

        public static Type GetTypeFromTypeId(string typeId)
        {
            lock (_syncLock)
                return DictionaryExtensions.GetOrDefault<string, Type>(_typeDict, typeId, null);
        }

        public static string GetTypeIdFromType(Type type)
        {
            lock (_syncLock)
                return DictionaryExtensions.GetOrDefault<Type, string>(_typeDictReversed, type, null);
        }
    }
}
