// Stand-in for Lofelt's Nice Vibrations (Lofelt.NiceVibrations): haptics would only be felt, and no
// haptic is ever played here, so stopping them has nothing to do.
namespace Lofelt.NiceVibrations
{
    public static class HapticController
    {
        public static void Stop() { }
    }
}
