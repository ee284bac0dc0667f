/*
 * One query that takes a MoveDirection and answers with a bool.
 */
using UnityEngine.EventSystems;

namespace DALROVO
{
    public interface IPOBButtonMoveOverride
    {
        bool ShouldOverridePOBButtonMove(MoveDirection moveDir);
    }
}
