/*
 * Checks the Steam workshop manager when no Steam client is running. The first manager registers
 * itself as the singleton and publishes its mod source to the active-source registry. Every
 * request then fails at once: query, create, update and download each report a reason through
 * their callback or event, or return an Unavailable status. A second manager removes itself after
 * one engine tick, and destroying the first one clears both the singleton and the registry.
 */
using System.Collections.Generic;
using DALROVO.Workshop;
using TelnoLio.ModSystem;
using TelnoLio.ModSystem.Steam;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorkshopTests
    {
        [Fact]
        public void WithSteamNotRunningEveryWorkshopActionIsRefusedAndSaysWhy()
        {
            // Static engine state from earlier tests is cleared, so this manager is the first and
            // becomes the singleton.
            EngineLoop.Reset();
            var go = new GameObject("SteamWorkshopManager");
            var manager = go.AddComponent<SteamWorkshopManager>();
            Assert.Same(manager, SteamWorkshopManager.Instance);
            Assert.Same(manager.ModSource, WorkshopActiveModSourceRegistry.Active);
            Assert.False(manager.IsSteamAvailable);

            var query = new List<string>();
            // The handler has to be attached before the query, because the failure is reported
            // during QuerySubscribedItems itself, with zero items.
            manager.OnQueryFinished += (items, ok, reason) => query.Add(items.Count + " " + ok + " " + reason);
            manager.QuerySubscribedItems();
            Assert.Equal(new[] { "0 False " + SteamWorkshopClient.SteamUnavailableReason }, query);

            var created = new List<string>();
            manager.CreateItem(WorkshopVisibility.Private, (id, ok, reason) => created.Add(id + " " + ok + " " + reason));
            // A public item is refused with its own error, not the Steam one, so this check does
            // not depend on whether Steam is available.
            manager.CreateItem(WorkshopVisibility.Public, (id, ok, reason) => created.Add(id + " " + ok + " " + reason));
            Assert.Equal(new[] { "0 False " + SteamWorkshopClient.SteamUnavailableReason, "0 False " + SteamWorkshopManager.PublicPublishingDisabledError }, created);

            var published = new List<string>();
            manager.OnPublishCompleted += (id, ok, reason) => published.Add(id + " " + ok + " " + reason);
            // Item id 0 is refused as an invalid request before availability is checked; id 42
            // passes that check and then fails on Steam.
            manager.UpdateItem(0, null, "t", "d", null, null, WorkshopVisibility.Private);
            manager.UpdateItem(42, null, "t", "d", null, null, WorkshopVisibility.Private);
            Assert.Equal(new[] { "0 False " + SteamWorkshopClient.InvalidRequestReason, "42 False " + SteamWorkshopClient.SteamUnavailableReason }, published);

            Assert.Equal(WorkshopOperationStatus.Unavailable, manager.DownloadItem(42).Status);
            Assert.Null(manager.GetItemInstallPath(42));
            // With Steam down this call only has to return without throwing.
            manager.OpenWorkshopPage();

            // A second manager gives way; destroying the first takes its source out of the registry.
            var second = new GameObject("Another").AddComponent<SteamWorkshopManager>();
            // The duplicate is destroyed only on this tick, and Unity's bool conversion of a
            // destroyed object then gives false.
            EngineLoop.Tick();
            Assert.False(second);
            Assert.Same(manager, SteamWorkshopManager.Instance);
            Object.DestroyImmediate(go);
            Assert.Null(SteamWorkshopManager.Instance);
            Assert.Null(WorkshopActiveModSourceRegistry.Active);
        }
    }
}
