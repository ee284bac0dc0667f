/*
 * Holds input lockouts, each stored under an opaque token that Add returns, and reports whether
 * any active mask shares a bit with a queried action; Changed fires only when the stored set
 * actually changes.
 */
using System;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Runtime lockout bridge from gameplay systems to Player input action groups.
    /// </summary>
    public sealed class PlayerActionDisableRegistry
    {
        /// <summary>
        /// Keys are new object instances compared by reference, so two Adds with the same mask stay
        /// separate and each Remove releases only its own.
        /// </summary>
        private readonly Dictionary<object, PlayerActionDisableMask> disabledActionsByToken =
            new Dictionary<object, PlayerActionDisableMask>();

        public event Action Changed;

        public object Add(PlayerActionDisableMask mask)
        {
            object token = new object();

            // A None mask is never stored, though its token is still returned; removing that token
            // later finds nothing and raises no event.
            if (mask != PlayerActionDisableMask.None)
            {
                disabledActionsByToken[token] = mask;
                Changed?.Invoke();
            }

            return token;
        }

        public void Remove(object token)
        {
            if (token == null)
            {
                return;
            }

            if (disabledActionsByToken.Remove(token))
            {
                Changed?.Invoke();
            }
        }

        public void Clear()
        {
            // Returning early keeps Changed silent when nothing was held.
            if (disabledActionsByToken.Count == 0)
            {
                return;
            }

            disabledActionsByToken.Clear();
            Changed?.Invoke();
        }

        public bool Contains(object token)
        {
            return token != null && disabledActionsByToken.ContainsKey(token);
        }

        public bool IsDisabled(PlayerActionDisableMask action)
        {
            if (action == PlayerActionDisableMask.None)
            {
                return false;
            }

            foreach (PlayerActionDisableMask disabledMask in disabledActionsByToken.Values)
            {
                // Any shared bit counts, so a stored mask combining two flags blocks a query for
                // either one.
                if ((disabledMask & action) != 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
