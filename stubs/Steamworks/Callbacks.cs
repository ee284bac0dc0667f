// Stand-in for Steamworks.NET (Steamworks): callbacks and call results. They are kept as
// registered; with no Steam client no call completes and no callback is ever dispatched.
namespace Steamworks
{
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);
        private readonly DispatchDelegate func;

        private Callback(DispatchDelegate func) => this.func = func;

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        private APIDispatchDelegate func;
        private SteamAPICall_t handle;

        private CallResult(APIDispatchDelegate func) => this.func = func;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            handle = hAPICall;
        }
    }
}
