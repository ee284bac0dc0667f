/*
 * Checks the static toast queue. Toasts beyond an anchor's visible limit wait per anchor and show
 * when one leaves. Dismissal callbacks fire once per toast, and a group or everything can be
 * cleared. A live dedupe key hands back the existing toast, and each test clears the queue first.
 */
using System.Collections.Generic;
using TelnoLio.UI.Toast;
using Xunit;

namespace Tests
{
    public class ToastTests
    {
        [Fact]
        public void ToastsBeyondTheVisibleLimitQueuePerAnchorAndMoveUpWhenOneIsDismissed()
        {
            Toast.ClearAll();
            Toast.Settings = null;
            var dismissed = new List<string>();
            ToastHandle Show(string message, ToastAnchor anchor = ToastAnchor.TopCenter, float duration = 2f, string group = null) =>
                Toast.Show(new ToastRequest { Message = message, Anchor = anchor, Duration = duration, GroupKey = group, OnDismissed = h => dismissed.Add(h.Request.Message) });

            var a = Show("a", duration: 1f);
            var b = Show("b");
            var c = Show("c", group: "loot");
            var d = Show("d", group: "loot");
            var side = Show("side", ToastAnchor.TopRight);
            Assert.True(a.IsVisible && b.IsVisible && c.IsVisible && side.IsVisible);
            // With settings cleared, the fourth top-center toast waits while the top-right one
            // shows beside the others.
            Assert.False(d.IsVisible);

            // A queued toast's time does not run; the first to expire makes room for it.
            Toast.Tick(1f);
            Assert.True(a.IsDismissed);
            Assert.True(d.IsVisible);
            Assert.Equal(2f, d.Remaining);

            b.Dismiss();
            // Dismissing twice reports b only once in the callbacks.
            b.Dismiss();
            // Clearing the loot group dismisses c and d, leaving only the top-right toast.
            Toast.ClearGroup("loot");
            Assert.Equal(new[] { "a", "b", "c", "d" }, dismissed);
            Assert.Equal(new[] { side }, Toast.Active);
            Toast.ClearAll();
            Assert.Empty(Toast.Active);
        }

        [Fact]
        public void ALiveDedupeKeyGivesBackTheSameToastUntilItIsGone()
        {
            Toast.ClearAll();
            var first = Toast.Show(new ToastRequest { Message = "Saved", DedupeKey = "save" });
            Assert.Same(first, Toast.Show(new ToastRequest { Message = "Saved again", DedupeKey = "save" }));
            first.Dismiss();
            var next = Toast.Show(new ToastRequest { Message = "Saved", DedupeKey = "save" });
            Assert.NotSame(first, next);
            // A null request shows nothing and returns null.
            Assert.Null(Toast.Show(null));
            Toast.ClearAll();
        }
    }
}
