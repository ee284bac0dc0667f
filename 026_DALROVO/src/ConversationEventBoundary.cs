/*
 * Builds a trigger box from triggerRect when the object wakes and asks NPCManager to start an
 * alert conversation at this transform when a 2D collider enters. A non-persistent boundary then
 * turns its collider off until the component is enabled again.
 */
using System;
using PixelCrushers.DialogueSystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [Obsolete("Use EventTriggerZone + StartDialogueAction instead")]
    [MovedFrom(true, null, "POB.Runtime")]
public class ConversationEventBoundary : SerializedMonoBehaviour
{
    [SerializeField] private DialoguePanelType panelType = DialoguePanelType.Alert;
    [SerializeField] [ConversationPopup(true, false)] private string conversation;
    [SerializeField] private int id;
    [SerializeField] private float autoAdvanceDelay = 2f;
    [SerializeField] private Rect triggerRect;
    [SerializeField] private bool persistent;

    private BoxCollider2D coll;
    
    void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("Interactable");
        coll = gameObject.GetOrAddComponent<BoxCollider2D>();
        // BoxCollider2D.size is a Vector2, so only the width and height of triggerRect are used
        // and the z of 1 is dropped.
        coll.size = new Vector3(triggerRect.width, triggerRect.height, 1);
        coll.isTrigger = true;
    }
    
    private void OnEnable()
    {
        // Awake runs before the first OnEnable, so coll is already set here; re-enabling the
        // component re-arms a boundary that OnTriggerEnter2D switched off.
        coll.enabled = true;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        NPCManager.Instance.StartAlertDialogue(transform,  panelType, conversation, id, autoAdvanceDelay);
        // Turning the collider off stops further enters, so a non-persistent boundary starts its
        // dialogue only once per enable.
        if (!persistent) coll.enabled = false;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(transform.position + new Vector3(triggerRect.position.x, triggerRect.position.y, 0),
            new Vector3(triggerRect.size.x, triggerRect.size.y, 0));
    }
}
}
