/*
 * Declares an internal enum whose only value is Production.
 */
using UnityEngine;

namespace DALROVO
{
    internal enum ClassChangeSource
    {
        Production
    }
}
