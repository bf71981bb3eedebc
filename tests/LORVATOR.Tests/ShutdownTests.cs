/*
 * Tests that ModelExplorerApplication.OnShutdown releases a licence seat held by the command's
 * static gate. The test builds a LicenseGate against the fixture's refusing server, reaches the
 * gate's private lease manager by reflection, and installs the gate in ModelExplorerCommand's
 * static field. It then activates a seat, runs shutdown, and expects exactly one more
 * refused-release line in today's log. The finally block clears the static field so later tests do
 * not inherit the gate.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Licensing;
using Autodesk.Revit.UI;
using LORVATOR.Commands;
using LORVATOR.Licensing;
using Xunit;

namespace LORVATOR.Tests
{
    public class ShutdownTests : IClassFixture<RefusingServerFixture>
    {
        private readonly RefusingServerFixture _server;

        public ShutdownTests(RefusingServerFixture server)
        {
            _server = server;
        }

        // The command's gate holds a leased seat; shutdown must send its release to the server, whose
        // refusal the gate's logger records.
        [Fact]
        public void OnShutdown_ReleasesTheLeasedSeat()
        {
            var gate = new LicenseGate(new LicenseService(Localization.Messages.ManufacturerPrivateKey, _server.Url));
            // The private field named _heartbeatScheduler holds the gate's LeaseManager, which is
            // used to lease a seat directly.
            var lease = (LeaseManager)typeof(LicenseGate).GetField("_heartbeatScheduler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gate);
            FieldInfo commandGate = typeof(ModelExplorerCommand).GetField("_licenseManager", BindingFlags.NonPublic | BindingFlags.Static);
            commandGate.SetValue(null, gate);
            lease.Activate("SHUTDOWN-KEY", true, null);
            // The log is one file per day and earlier runs append to it, so the count is taken
            // relative to its current value.
            int before = FailedReleases();
            try
            {
                Result result = new ModelExplorerApplication().OnShutdown(new UIControlledApplication(new Autodesk.Revit.ApplicationServices.Application()));

                Assert.Equal(Result.Succeeded, result);
                Assert.Equal(before + 1, FailedReleases());
            }
            finally
            {
                commandGate.SetValue(null, null);
            }
        }

        private static int FailedReleases()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORVATOR", "Logs", $"ModelExplorer-{DateTime.Now:yyyyMMdd}.log");
            // A missing log file counts as zero matching lines.
            return File.Exists(log) ? File.ReadLines(log).Count(l => l.Contains("Seat release failed") && l.Contains("Licence refused")) : 0;
        }
    }
}
