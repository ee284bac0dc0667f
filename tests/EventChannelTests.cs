/*
 * Checks that an EventChannelListener passes the values its channel raises to its UnityEvent only
 * while the listener is enabled on an active object. The channel and response fields are private
 * on the generic base, so they are reached by reflection on that base type.
 */
using System.Collections.Generic;
using TALVOLIX.EventChannel;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Tests
{
    public class EventChannelTests
    {
        private sealed class IntListener : EventChannelListener<IntEventChannel, int> { }

        [Fact]
        public void AnEnabledListenerGetsWhatTheChannelRaisesAndStopsWhenDisabled()
        {
            EngineLoop.Reset();
            var channel = ScriptableObject.CreateInstance<IntEventChannel>();
            var go = new GameObject("listener");
            // The object starts inactive so the listener can be wired before it enables; the raise
            // of 1 comes while it is inactive and is not heard.
            go.SetActive(false);
            var listener = go.AddComponent<IntListener>();
            var heard = new List<int>();
            var type = typeof(EventChannelListener<IntEventChannel, int>);
            type.GetField("channel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(listener, channel);
            var response = (UnityEvent<int>)type.GetField("response", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(listener);
            response.AddListener(heard.Add);

            channel.Raise(1);
            go.SetActive(true);
            channel.Raise(2);
            listener.enabled = false;
            channel.Raise(3);
            listener.enabled = true;
            channel.Raise(4);
            Object.DestroyImmediate(go);
            // After the object is destroyed, the raise of 5 is not heard either.
            channel.Raise(5);

            Assert.Equal(new[] { 2, 4 }, heard);
        }
    }
}
