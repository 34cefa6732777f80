/*
 * Drives the phone program through a driver's route with seeded data, each test in its own
 * PhoneSession with a fresh server store, and checks both the printed screens and the route fields
 * the server stored. Tests that resume a route seed the store with DriverOnRoute, so route 1
 * already names the driver, a stop and an action ("drivingTo" or "at") before the phone starts.
 * Screen checks go through Tap, Send and LogIn, which wait for a screen holding every listed text;
 * store checks read session.Store once the awaited screen shows, or poll with WaitUntil where the
 * request may arrive later.
 */
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Datatier.Maindefs;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// Jobs 3, 4, 5, 14, 15 and 20: the driver's route, stops, driving, departing and tracking.
    /// </summary>
    public class DriverTests
    {
        [Fact]
        public async Task DriverPicksARouteAndArrivesAtAStop()
        {
            await using var session = await PhoneSession.Start();
            session.LogIn("driver", "driver123", "screen: RouteForm");

            session.Tap("Tap to select route", "Select Route");
            var screen = session.Tap("row: Route 1", "Metro - Route 1", "row: North Hub | expected arrival 7:30A, departure 8:00A");
            Assert.Contains("row: South Hub", screen);
            Assert.DoesNotContain("Arrive At", screen);

            session.Tap("row: North Hub", "Drive To North Hub", "Arrive At North Hub");
            session.Tap("Arrive At North Hub", "screen: SiteForm", "At North Hub", "Loading 2 Shipments");

            var route = session.Store.routes.Find(r => r._id == "route-1");
            // The three route fields are compared as one tuple, so a mismatch shows all of them.
            Assert.Equal(("user-driver", "route-1-stop-1", "at"), (route.currentRunnerUser_id, route.currentRunnerRouteStop_id, route.currentRunnerStopDriverAction));
        }

        [Fact]
        public async Task ResumingTheRouteGoesBackToTheStopAndDecliningClearsIt()
        {
            // Stop 2 of route 1 is Central Hub, so the seeded "drivingTo" makes the login ask
            // about driving to "Central Hub".
            await using var session = await PhoneSession.Start(PhoneSession.DriverOnRoute(2, "drivingTo"));

            session.LogIn("driver", "driver123", "Resume Route", "Are you still driving to \"Central Hub\" on route Route 1?");
            session.Tap("YES", "screen: DriverForm", "Arrive At Central Hub");

            session.OpenMenu("Logout", "Confirm Logout");
            session.Tap("YES", "screen: LoginForm");
            // The prompt comes back after Logout, so neither YES nor Logout cleared the route; the
            // test expects NO to set the driver to Constants.nullID and the action to "none".
            session.LogIn("driver", "driver123", "Resume Route");
            session.Tap("NO", "screen: RouteForm");

            var route = session.Store.routes.Find(r => r._id == "route-1");
            Assert.Equal((Constants.nullID, "none"), (route.currentRunnerUser_id, route.currentRunnerStopDriverAction));
        }

        [Fact]
        public async Task DrivingScreenListsTheComingLoadsAndRefusesScans()
        {
            await using var session = await PhoneSession.Start(PhoneSession.DriverOnRoute(1, "drivingTo"));
            session.LogIn("driver", "driver123", "Resume Route");

            var screen = session.Tap("YES", "screen: DriverForm", "row: North Hub | 2 Shipments, 1 Large Shipment");
            Assert.Contains("row: Drivetrain - Engine", screen);
            Assert.Contains("row: Central Hub | 1 Shipment, 0 Large Shipments", screen);
            Assert.Contains("row: South Hub | 0 Shipments, 0 Large Shipments", screen);
            // Refresh must redraw the same route and stop list.
            Assert.Contains("Metro - Route 1", session.Tap("Refresh", "screen: DriverForm", "row: North Hub"));

            // The scanner has to be connected before a scan reaches the app; while driving, the
            // scan is refused with a message that offers ARRIVE, which leads to the site screen.
            session.ConnectScanner();
            session.Send("scan 1000000001", "You can only scan shipments while at a site.", "ARRIVE");
            session.Tap("ARRIVE", "screen: SiteForm", "At North Hub");
        }

        [Fact]
        public async Task DriverDepartsToTheNextStopAndCompletesTheRoute()
        {
            await using var session = await PhoneSession.Start(PhoneSession.DriverOnRoute(2, "at"));
            session.LogIn("driver", "driver123", "Resume Route");
            session.Tap("YES", "screen: SiteForm", "At Central Hub");

            session.Tap("Depart For South Hub on Route 1", "screen: DriverForm", "Arrive At South Hub");
            Assert.NotEqual(Constants.nullTimestamp, session.Store.routes[0].runnerRouteStops[1].departTimestamp);
            Assert.Equal("drivingTo", session.Store.routes[0].currentRunnerStopDriverAction);

            session.Tap("Arrive At South Hub", "screen: SiteForm", "Complete Route");
            session.Tap("Complete Route", "screen: RouteForm", "Tap to select route ...");
            Assert.Equal("none", session.Store.routes[0].currentRunnerStopDriverAction);
        }

        [Fact]
        public async Task HubWorkerDepartsTheSelectedRouteFromTheMenu()
        {
            await using var session = await PhoneSession.Start();
            session.LogIn("hub", "hub123", "screen: SiteForm");
            session.Tap("Tap to select route", "Select Route");
            session.Tap("row: Route 2", "Metro - Route 2");

            session.OpenMenu("Depart Route Metro - Route 2", "screen: SiteForm");

            session.WaitUntil(store => store.routes[1].runnerRouteStops[0].departTimestamp != Constants.nullTimestamp);
        }

        [Fact]
        public async Task ChangeRouteClearsTheRouteAndLogoutReturnsToLogin()
        {
            await using var session = await PhoneSession.Start(PhoneSession.DriverOnRoute(1, "at"));
            session.LogIn("driver", "driver123", "Resume Route");
            session.Tap("YES", "screen: SiteForm");

            session.OpenMenu("Change Route", "Confirm Change Route");
            session.Tap("YES", "screen: RouteForm", "Tap to select route ...");
            Assert.Equal(Constants.nullID, session.Store.routes[0].currentRunnerUser_id);

            session.OpenMenu("Logout", "Confirm Logout");
            session.Tap("YES", "screen: LoginForm", "] Login");
        }

        [Fact]
        public async Task PositionsOnARouteReachTheServerAsOneMergedRequest()
        {
            await using var session = await PhoneSession.Start(PhoneSession.DriverOnRoute(1, "drivingTo"));
            session.Send("gps 40.1 -75.2", "screen: LoginForm");
            session.LogIn("driver", "driver123", "Resume Route");
            session.Tap("YES", "screen: DriverForm");

            session.Send("network off", "screen: DriverForm");
            session.Send("gps 40.7128 -74.006", "screen: DriverForm");
            session.Send("gps 40.7306 -73.9352", "screen: DriverForm");
            session.Send("network on", "screen: DriverForm");

            // Waiting for a count of 2 and then checking that the second point's lat is "40.7306"
            // means only the two positions sent on the route are expected, in the order sent.
            session.WaitUntil(store => store.TrackPoints.Count == 2);
            Assert.Equal(1, session.Store.Commands.Count(c => c == "submitRunnerTrackPoints"));
            Assert.All(session.Store.TrackPoints, point => Assert.Equal(("route-1", "route-1-stop-1", "user-driver"), (point.runnerRoute_id, point.runnerRouteStop_id, point.runnerUser_id)));
            Assert.Equal("40.7306", session.Store.TrackPoints[1].lat);
        }
    }
}
