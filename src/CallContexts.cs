using System;
using System.Collections.Concurrent;
using System.Threading;

namespace telvoNia
{
    [Serializable]
    public static class CallContexts
    {
        static ConcurrentDictionary<string, AsyncLocal<object>> state = new ConcurrentDictionary<string, AsyncLocal<object>>();
        static AsyncLocal<ConcurrentDictionary<string, AsyncLocal<object>>> asyncLocalState = new AsyncLocal<ConcurrentDictionary<string, AsyncLocal<object>>>();

        /// <summary>
        /// Each call replaces the slot for the name with a fresh AsyncLocal, so the value is shared
        /// by every flow that reads afterwards; a flow sees null once another thread sets the name
        /// again.
        /// </summary>
        public static void SetData(string name, object data) =>
            state.AddOrUpdate(name, new AsyncLocal<object>(), (_, __) => new AsyncLocal<object>()).Value = data;

        public static object GetData(string name) =>
            state.TryGetValue(name, out AsyncLocal<object> data) ? data.Value : null;

        public static void LogicalSetData(string name, object data)
        {
            // The dictionary is created inside the current flow, so child flows share it, but
            // sibling flows started earlier never see it.
            if (asyncLocalState.Value == null)
                asyncLocalState.Value = new ConcurrentDictionary<string, AsyncLocal<object>>();

            asyncLocalState.Value.GetOrAdd(name, (_) => new AsyncLocal<object>()).Value = data;
        }

        /// <summary>
        /// A missing name or no dictionary in this flow yields null.
        /// </summary>
        public static object LogicalGetData(string name) =>
            (asyncLocalState.Value?.ContainsKey(name) ?? false)
            ? asyncLocalState.Value[name].Value
            : null;
    }
}
