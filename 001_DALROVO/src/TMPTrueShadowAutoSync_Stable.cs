/*
 * Keeps a TrueShadow effect in step with a TextMeshPro text's sub-meshes, in both edit and play
 * mode. Enabling the component, and any text change seen in the pre-render callback, requests a
 * sync. The pendingUpdate flag merges repeated requests into one coroutine. That coroutine waits
 * for the end of the frame, then checks the child TMP_SubMeshUI count once per frame until the
 * count stays steady or a frame limit is reached. It then calls CopyToTMPSubMeshes.
 */
using UnityEngine;
using TMPro;
using LeTai.TrueShadow;
using System.Collections;

[ExecuteAlways]
[RequireComponent(typeof(TMP_Text))]
[RequireComponent(typeof(TrueShadow))]
public class TMPTrueShadowAutoSync_Stable : MonoBehaviour
{
    [Tooltip("在判断子网格稳定时需要保持稳定的帧数（默认2帧）")]
    public int stableFramesRequired = 2;

    [Tooltip("最多等待的帧数（超时保护），避免死等（默认10帧）")]
    public int maxWaitFrames = 10;

    private TMP_Text tmp;
    private TrueShadow shadow;
    private string lastText;
    private bool pendingUpdate = false;

    void Awake()
    {
        tmp = GetComponent<TMP_Text>();
        shadow = GetComponent<TrueShadow>();
    }

    void OnEnable()
    {
        tmp.OnPreRenderText += OnTMPPreRenderText;
        ScheduleShadowSync();
    }

    void OnDisable()
    {
        tmp.OnPreRenderText -= OnTMPPreRenderText;
        // Clearing the flag lets the next OnEnable schedule a new sync even if an earlier one
        // never finished.
        pendingUpdate = false;
    }

    void OnDestroy()
    {
        tmp.OnPreRenderText -= OnTMPPreRenderText;
    }

    void OnTMPPreRenderText(TMP_TextInfo textInfo)
    {
        if (tmp.text != lastText)
        {
            lastText = tmp.text;
            ScheduleShadowSync();
        }
    }

    void ScheduleShadowSync()
    {
        if (pendingUpdate)
            return;

        pendingUpdate = true;
        StartCoroutine(DeferredStableSync());
    }

    IEnumerator DeferredStableSync()
    {
        yield return new WaitForEndOfFrame();

        int stableCount = 0;
        int lastSubMeshCount = GetSubMeshCount();
        int waited = 0;

        // With the defaults, counts of 3, 3, 3 stop the loop after two polled frames; each change
        // resets stableCount, and the loop still ends after 10 polled frames.
        while (stableCount < stableFramesRequired && waited < maxWaitFrames)
        {
            yield return null;
            int currentCount = GetSubMeshCount();
            waited++;

            if (currentCount == lastSubMeshCount)
            {
                stableCount++;
            }
            else
            {
                lastSubMeshCount = currentCount;
                stableCount = 0;
            }
        }

        pendingUpdate = false;
        if (shadow != null)
            shadow.CopyToTMPSubMeshes();
    }

    int GetSubMeshCount()
    {
        // Inactive children are included, so hidden sub-meshes count too.
        var arr = GetComponentsInChildren<TMP_SubMeshUI>(true);
        return arr != null ? arr.Length : 0;
    }
}
