/*
 * Maps scheduled task types to their string type ids and back, using two dictionaries guarded by
 * one lock. Registering by Type first checks that the type derives from ScheduledTask<T> closed
 * over itself, then calls the generic overload through reflection. That overload runs the type's
 * static constructor so TypeId is set before it is read. Lookups give null for unknown keys, and
 * the listing properties return arrays built while the lock is held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using LorriVo.Common.Extensions;
using LorriVo.Common.Threading;
using LorriVo.Windows.Scheduling.Tasks;

namespace LorriVo.Windows.Scheduling
{
    internal static class ScheduledTaskTypeRegister
    {
        private static readonly Dictionary<string, Type> _typeDict = new Dictionary<string, Type>();
        private static readonly Dictionary<Type, string> _typeDictReversed = new Dictionary<Type, string>();
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Type.EmptyTypes selects the parameterless generic overload rather than the overload
        /// taking a Type, and the lookup happens only on first use.
        /// </summary>
        private static readonly LazyTiny<MethodInfo> _genericMethodInfo = new LazyTiny<MethodInfo>(() =>
            typeof(ScheduledTaskTypeRegister).GetMethod(nameof(RegisterScheduledTaskType), BindingFlags.Static | BindingFlags.Public,
                Type.DefaultBinder, Type.EmptyTypes, null), true);

        public static string[] RegisteredScheduledTaskTypeIds
        {
            get
            {
                lock (_syncLock)
                    return CollectionExtensions.ToArray<string>(_typeDict.Keys);
            }
        }

        public static Type[] RegisteredScheduledTaskTypes
        {
            get
            {
                lock (_syncLock)
                    return CollectionExtensions.ToArray<Type>(_typeDictReversed.Keys);
            }
        }

        public static void RegisterScheduledTaskType(Type type)
        {
            // A failed check makes the call a silent no-op: class Foo : ScheduledTask<Foo> passes,
            // but a class deriving ScheduledTask<Other> is ignored.
            if (type == null || !type.IsSubclassOf(typeof(ScheduledTask)) || !type.IsSubclassOf(typeof(ScheduledTask<>).MakeGenericType(type)))
                return;
            _genericMethodInfo.Value.MakeGenericMethod(type).Invoke(null, null);
        }

        public static void RegisterScheduledTaskType<T>() where T : ScheduledTask<T>
        {
            Type type = typeof(T);
            // The static constructor assigns TypeId, for example "after_started" for
            // AfterStartedScheduledTask, so it has to run before the next line reads it.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            string typeId = ScheduledTask<T>.TypeId;
            lock (_syncLock)
            {
                // Registering the same id or type again overwrites the earlier entry.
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
