using System;
using System.Collections;

namespace ValheimEpicLootNoFogDestinations
{
    /// <summary>
    /// The player, world and map a request started in. The request stops when the session no
    /// longer matches them.
    /// </summary>
    internal sealed class RequestContext<TPlayer, TWorld, TMap> where TPlayer : class where TWorld : class where TMap : class
    {
        internal readonly TPlayer Player;
        internal readonly TMap Map;
        private readonly TWorld world;

        internal RequestContext(TPlayer player, TWorld world, TMap map)
        {
            Player = player;
            this.world = world;
            Map = map;
        }

        internal bool Matches(TPlayer player, TWorld world, TMap map)
        {
            // The very same instances, not equal ones.
            return ReferenceEquals(Player, player) && ReferenceEquals(this.world, world) && ReferenceEquals(Map, map);
        }
    }

    /// <summary>
    /// Hands a placement result to EpicLoot's callback exactly once.
    /// </summary>
    internal sealed class PlacementRequest<T>
    {
        private readonly Action<bool, T> callback;
        private readonly T failure;
        private readonly Action<Exception> onError;
        private bool completed;

        internal PlacementRequest(Action<bool, T> callback, T failure, Action<Exception> onError)
        {
            this.callback = callback;
            this.failure = failure;
            this.onError = onError;
        }

        internal void Complete(bool success, T value)
        {
            // Marked before the callback runs, so a callback that throws is never called again.
            if (completed) return;
            completed = true;
            try { callback(success, value); }
            catch (Exception exception) { onError(exception); }
        }

        /// <summary>
        /// The coroutine EpicLoot runs: it yields what the routine yields, and if the routine
        /// throws, the error is reported and the request completes as failure.
        /// </summary>
        internal IEnumerator Guard(IEnumerator routine)
        {
            while (true)
            {
                object current = null;
                bool next = false;
                try
                {
                    next = routine.MoveNext();
                    if (next) current = routine.Current;
                }
                catch (Exception exception)
                {
                    onError(exception);
                    Complete(false, failure);
                }
                if (!next) yield break;
                yield return current;
            }
        }
    }
}
