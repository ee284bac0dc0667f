/*
 * Slides a door transform to openOffset while a 2D collider enters this object's trigger and back
 * to closeOffset when one leaves. Awake builds one paused DOTween local move kept alive by
 * SetAutoKill(false), so every trigger event can retarget and restart that same tween.
 */
using DG.Tweening;
using DALROVO;
using UnityEngine;

namespace DALROVO
{
    public class AutoDoor : MonoBehaviour
    {
        // 在Inspector中可编辑的变量
        [SerializeField] private Vector3 closeOffset;
        [SerializeField] private Vector3 openOffset;
        [SerializeField] private Transform door;
        [SerializeField] private float duration;

        private Tweener doorTween;

        private void Awake()
        {
            // 设置层级
            gameObject.layer = LayerMask.NameToLayer(POBLayer.Interactable.ToString());
            // 初始化动画
            if (door)
            {
                doorTween = door.DOLocalMove(closeOffset, duration, false)
                            .SetAutoKill(false)
                            .Pause();
            }
        }

        private void OpenDoor(bool open)
        {
            Vector3 targetOffset = open ? openOffset : closeOffset;
            if (door)
            {
                // Passing true re-reads the start from the door's current position, so reversing
                // mid-move continues smoothly instead of jumping back.
                doorTween.ChangeEndValue(targetOffset, true)
                         .Restart();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            OpenDoor(true);
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            OpenDoor(false);
        }
    }
}
