namespace TALVOLIX.EventChannel
{
    /// <summary>
    /// The payload of channels that carry no data, so they can share the generic channel and
    /// listener.
    /// </summary>
    [System.Serializable]
    public struct Void { }
}
