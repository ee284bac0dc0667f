// Stand-in for Steamworks.NET's SteamManager (global namespace, as in Steamworks.NET): the component
// that starts the Steam API. No Steam client runs here, so SteamAPI.Init fails and Initialized stays false.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    private static bool initialized;

    public static bool Initialized => initialized;

    protected virtual void Awake()
    {
        initialized = SteamAPI.Init();
    }
}
