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
        /// The slot for the name is made once and kept, so each flow sees the value it set, or the
        /// one it inherited from the flow that started it, whatever other flows set later.
        /// </summary>
        public static void SetData(string name, object data) =>
            state.GetOrAdd(name, (_) => new AsyncLocal<object>()).Value = data;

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
