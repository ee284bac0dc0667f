/*
 * Immutable pairing of a panel key with a flag for warming its content.
 */
namespace DALROVO
{
  public readonly struct PanelWarmupRequest
  {
    public PanelWarmupRequest(POBPanelKey panelKey, bool warmContent)
    {
      PanelKey = panelKey;
      WarmContent = warmContent;
    }

    public POBPanelKey PanelKey { get; }
    public bool WarmContent { get; }
  }
}
