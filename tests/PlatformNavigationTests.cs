/*
 * Tests the platform pathfinding stack on levels built from box colliders. The first test covers
 * the navigation service's readiness states, a staged graph build that is committed and a rebuild
 * that is cancelled, a walk-and-jump path across a gap, a ledge that cannot be reached from below
 * but can be left by falling, and clearing the path. The second test checks, through
 * PathfindingGraphUpdater and the default player data, which gap widths get a jump link. The
 * second test installs two config singletons and clears them in finally.
 */
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using TelnoLio.Pathfinding2D;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The wiring PathfindingGraphUpdater does: bootstrap the graph, jump links and pathfinder on a host, generate
    // over the level's colliders, bind the navigation service, then ask for paths.
    public class PlatformNavigationTests
    {
        /// <summary>
        /// The collider is one unit tall with its top edge at top, so its centre is at top - 0.5.
        /// Box(-6, 0, 8), for example, spans x -10..-2 and y -1..0.
        /// </summary>
        private static void Box(float centerX, float top, float width, int layer = 0)
        {
            var go = new GameObject("Ground") { layer = layer };
            go.transform.position = new Vector3(centerX, top - 0.5f, 0f);
            go.AddComponent<BoxCollider2D>().size = new Vector2(width, 1f);
        }

        [Fact]
        public void FindsAWalkAndJumpPathAcrossAGapAndSaysWhyAHighLedgeIsUnreachable()
        {
            EngineLoop.Reset();
            Box(-6f, 0f, 8f);   // left ground, top at y 0, x -10..-2
            Box(6f, 1f, 8f);    // right ground, one unit higher, x 2..10
            Box(0f, 10f, 2f);   // a ledge far above any jump
            var host = new GameObject("Navigation");
            // Both components are set up on the same host object.
            var nav = PlatformNavigationBootstrap.EnsureOn(host);
            var service = PlatformNavigationService.EnsureOn(host);
            // Before the service is bound, it reports that no pathfinder is available.
            Assert.Equal(PlatformNavigationPathStatus.MissingPathfinder, service.GetReadinessResult().Status);
            // Bind is not public, so it is invoked through reflection with the generator and the
            // pathfinder.
            typeof(PlatformNavigationService).GetMethod("Bind", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new object[] { nav.GraphGenerator, nav.Pathfinder });
            // Once bound but with no graph built, the service reports that generation is required.
            Assert.Equal(PlatformNavigationPathStatus.GraphGenerationRequired, service.GetReadinessResult().Status);

            var graph = nav.GraphGenerator;
            // Bit 0 matches layer 0, the layer all three boxes use here.
            graph.Config.GroundLayer = 1 << 0;
            // The build is staged, and IsGraphReady stays false after generating surfaces and jump
            // links until CommitBuild.
            graph.BeginBuild();
            graph.GeneratePlatformGraph();
            nav.JumpLinkCalculator.GenerateJumpLinks();
            Assert.False(service.IsGraphReady);
            graph.CommitBuild();
            nav.Pathfinder.PrepareSearchBackend();
            // There is one surface segment per box.
            Assert.Equal(3, graph.SurfaceSegments.Count);
            Assert.True(service.IsGraphReady);
            Assert.Equal(PlatformNavigationPathStatus.Success, service.GetReadinessResult().Status);

            // A rebuild that is cancelled leaves the committed graph in place.
            int links = graph.Links.Count;
            // The rebuild uses mask 0, which matches no collider, and is then cancelled. The link
            // count must not change.
            graph.BeginBuild();
            graph.Config.GroundLayer = 0;
            graph.GeneratePlatformGraph();
            graph.CancelBuild();
            graph.Config.GroundLayer = 1 << 0;
            Assert.Equal(links, graph.Links.Count);
            Assert.True(service.IsGraphReady);

            var result = default(PlatformPathResult);
            // The path runs from the left ground to the right ground, across the 4-unit gap and
            // the 1-unit rise.
            Assert.True(nav.Pathfinder.TryRequestPath(new PlatformPathRequest(new Vector3(-8f, 0f), new Vector3(8f, 1f), true, false, 1f), ref result));
            var commands = result.Path.Commands;
            Assert.Contains(commands, c => c.CommandType == MoveCommandType.Jump);
            Assert.Equal(MoveCommandType.Walk, commands[0].CommandType);
            // The precision argument 1 compares to one decimal place, so the path must end at
            // about (8, 1).
            Assert.Equal(8f, commands.Last().Target.x, 1);
            Assert.Equal(1f, commands.Last().Target.y, 1);
            // A successful request also gives the service a current move command.
            Assert.True(service.GetCurrentCommandFrame().HasCommand);

            var unreachable = default(PlatformPathResult);
            // The ledge top at y 10 is beyond any jump, so the request fails with NoPath.
            // RequestStarted shows that the search itself ran and found nothing.
            Assert.False(nav.Pathfinder.TryRequestPath(new PlatformPathRequest(new Vector3(-8f, 0f), new Vector3(0f, 10f), true, false, 1f), ref unreachable));
            Assert.Equal(PlatformPathFailureReason.NoPath, unreachable.FailureReason);
            Assert.True(unreachable.RequestStarted);

            // Coming down from the ledge is a fall, so the reverse trip is found.
            var down = default(PlatformPathResult);
            Assert.True(nav.Pathfinder.TryRequestPath(new PlatformPathRequest(new Vector3(0f, 10f), new Vector3(-8f, 0f), true, false, 1f), ref down));

            // After ClearPath, the service has no current command.
            service.ClearPath();
            Assert.False(service.GetCurrentCommandFrame().HasCommand);
        }

        // The room's updater with the default player data (jump speed 15, move speed 10): a one-unit step up over
        // a 4-unit gap needs a higher launch than the lowest arc to stay within the air speed; a 5-unit gap can't be made.
        [Theory]
        [InlineData(2f, true)]
        [InlineData(3f, false)]
        public void TheUpdaterLinksAJumpOnlyAHigherLaunchCanMake(float rightStart, bool reachable)
        {
            EngineLoop.Reset();
            // A fresh PlayerData is set into POBAssetsData's backing field, which supplies the
            // default jump and move speeds.
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            EntityTests.Set(ScriptableObject.CreateInstance<POBAssetsData>(), ("<PlayerData>k__BackingField", ScriptableObject.CreateInstance<PlayerData>())).InitializeCurrent();
            try
            {
                // The boxes go on the Platform layer, where the updater is expected to find
                // ground.
                int platform = LayerMask.NameToLayer("Platform");
                Box(-6f, 0f, 8f, platform);
                // The right box is centred at rightStart + 4 and is 8 wide, so its left edge is at
                // rightStart. The gap from -2 is 4 units for 2 and 5 units for 3.
                Box(rightStart + 4f, 1f, 8f, platform);
                var updater = new GameObject("Navigation").AddComponent<PathfindingGraphUpdater>();
                updater.ManualGenerate();

                var result = default(PlatformPathResult);
                // The test reaches the pathfinder the updater built by calling EnsureOn on the
                // updater's object. The goal is 2 units into the right box.
                bool found = PlatformNavigationBootstrap.EnsureOn(updater.gameObject).Pathfinder.TryRequestPath(
                    new PlatformPathRequest(new Vector3(-8f, 0f), new Vector3(rightStart + 6f, 1f), true, false, 1f), ref result);
                Assert.Equal(reachable, found);
                if (reachable)
                    Assert.Equal(new[] { MoveCommandType.Walk, MoveCommandType.Jump, MoveCommandType.Walk }, result.Path.Commands.Select(c => c.CommandType));
                else
                    Assert.Equal(PlatformPathFailureReason.NoPath, result.FailureReason);
            }
            finally
            {
                typeof(ConfigInitSingleton<CoreCompConfig>).GetProperty("Current").SetValue(null, null);
                typeof(ConfigInitSingleton<POBAssetsData>).GetProperty("Current").SetValue(null, null);
                EngineLoop.Reset();
            }
        }
    }
}
