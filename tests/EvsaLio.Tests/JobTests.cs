using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace EvsaLio.Tests
{
    public class StartAndLoginTests
    {
        [Fact]
        public async Task HubWorkerLogsInToTheSiteScreen()
        {
            await using var session = await PhoneSession.Start();

            session.LogIn("hub", "hub123", "screen: SiteForm", "Central Hub");
            session.Tap("Tap to select route", "Select Route");
            var screen = session.Tap("row: Route 1", "Unloading 4 Shipments");

            Assert.Contains("1000000005", screen);
        }
    }
}
