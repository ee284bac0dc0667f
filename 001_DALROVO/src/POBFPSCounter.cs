/*
 * Shows a frame-rate readout in a TextMeshPro label. Each frame's unscaled time goes to run
 * analytics. Every updateInterval seconds the label shows the rounded rate over that window, and
 * AverageFPS holds the rate since start. Visibility follows SettingPanel.ShowFPS and its change
 * event.
 */
using UnityEngine;
using TMPro;

namespace DALROVO;

[RequireComponent(typeof(TextMeshProUGUI))]
public class POBFPSCounter : MonoBehaviour
{
    [Tooltip("Update time"), SerializeField] float updateInterval = 0.5f;
    float accumTime = 0;
    int frames = 0;

    public static float AverageFPS { get; private set; }

    TMP_Text displayText;

    const string FPSFormat = "FPS:{0}";
    int _lastDisplayedFPS = -1;

    void OnEnable()
    {
        SettingPanel.OnShowFPSChange += SetVisible;
    }

    void OnDisable()
    {
        SettingPanel.OnShowFPSChange -= SetVisible; 
    }

    void Start()
    {
        TryGetComponent(out displayText);
        SettingPanel.EnsureGameplaySettingsLoaded();
        SetVisible(SettingPanel.ShowFPS);
    }

    public void SetVisible(bool visible)
    {
        // The event can arrive before Start caches the text, so the component is fetched here when
        // needed.
        if (!displayText && !TryGetComponent(out displayText))
        {
            return;
        }

        displayText.enabled = visible;
    }

    float totalTime = 0;
    int totalFrames = 0;
    void Update()
    {
        // Unscaled time keeps pauses and time scaling from skewing the rate.
        float dt = Time.unscaledDeltaTime;
        POBRunAnalyticsTracker.RecordGameplayFrameTime(dt);
        accumTime += dt;
        ++frames;
        totalTime += dt;
        ++totalFrames;
        if (accumTime >= updateInterval)
        {
            AverageFPS = totalFrames / totalTime;
            // For example, 30 frames in 0.5 seconds rounds to 60.
            int currentFPS = Mathf.RoundToInt(frames / accumTime);
            // SetText is skipped when the rounded value is unchanged.
            if (currentFPS != _lastDisplayedFPS)
            {
                _lastDisplayedFPS = currentFPS;
                displayText.SetText(FPSFormat, currentFPS);
            }
            // Only the window resets; the totals keep growing, so AverageFPS covers the whole
            // session.
            accumTime = 0;
            frames = 0;
        }
    }
}
