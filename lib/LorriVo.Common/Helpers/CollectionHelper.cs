/*
 * Returns the shared empty array typed as a read-only collection, without allocating a new one on
 * each call.
 */
using System;
using System.Collections.Generic;

namespace LorriVo.Common.Helpers
{
    public static class CollectionHelper
    {
        public static IReadOnlyCollection<T> EmptyReadOnlyCollection<T>() => Array.Empty<T>();
    }
}
