using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Datatier.Messages;

namespace EvsaLio
{
    /// <summary>
    /// The reference lists (sites, routes, route maps, incident reasons) loaded at login, one list per
    /// item type.
    /// </summary>
    public static class References
    {
        static readonly Dictionary<Type, IList> _lists = new Dictionary<Type, IList>();

        public static List<T> GetList<T>()
        {
            return _lists.TryGetValue(typeof(T), out var list) ? (List<T>)list : new List<T>();
        }

        public static T GetItem<T>(Func<T, bool> predicate)
        {
            return GetList<T>().FirstOrDefault(predicate);
        }

        /// <summary>
        /// Sends the request (a new one when null) and keeps the selected list in place of the
        /// previous one; a failed reply keeps the previous list.
        /// </summary>
        public static async Task LoadList<TRequest, TResponse, TItem>(Func<TResponse, List<TItem>> selector, TRequest request)
            where TRequest : Request, new()
            where TResponse : Response
        {
            var response = await Api.Send<TResponse>(request ?? new TRequest());
            if (!response.ok)
            {
                Utils.Log(Utils.LogLevel.Error, $"Failed to load {typeof(TItem).Name} references: {response.message}");
                return;
            }
            _lists[typeof(TItem)] = selector(response) ?? new List<TItem>();
        }
    }
}
