/*
 * Runs the driver end to end. Each test starts one or more `Site` instances, which serve
 * controller data at an address, and hosts drivers against them with `DriverHost`. It then sends
 * commands, named operations and property writes through the device. Each test checks both the
 * text the driver publishes and what the site's controller received. A driver created with a
 * `zone` argument acts for that zone, and one created without it acts for the main unit. Commands
 * and feedback land asynchronously, so most checks poll with `DriverHost.WaitFor`. `site.Patch`
 * changes the controller's state from outside the driver, and tests that alter the saved licensing
 * record with `Store` clear it again in `finally`.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.RAD.Common;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using GALTENEX;
using PririVio.Licensing;
using Xunit;

namespace GalteNex.Tests
{
    /// <summary>The driver's jobs, the driver hosted as the processor hosts it.</summary>
    public class DriverJobTests
    {
        /// <summary>
        /// Host calls return `object`, so both helpers cast to `OperationResult`; a result of
        /// another type fails the test with an invalid cast rather than a false assert.
        /// </summary>
        private static string Message(object result) { return ((OperationResult)result).Message; }
        private static OperationResultCode Code(object result) { return ((OperationResult)result).Code; }

        /// <summary>
        /// Checks that the installer settings are offered in a fixed order with a licensing URL
        /// built from the local IPv4 address and port 48191. It then checks that a new `DeviceIP`
        /// set at run time moves the driver onto the other site.
        /// </summary>
        [Fact]
        public void InstallerSettingsReachTheDriverAndANewAddressRebinds()
        {
            using (Site first = new Site())
            using (Site second = new Site())
            using (DriverHost host = DriverHost.Create(first.Address))
            {
                var settings = host.Device.RetrieveUserAttributes();
                // `Assert.Equal` on two sequences compares element by element, so the order of the
                // settings is part of what is checked, not only their names.
                Assert.Equal(new[] { "DeviceIP", "DeviceACNumber", "DeviceZoneNumber", "PririVioLicensing" }, settings.Select(s => s.ParameterId));
                string url = "http://" + PririVioLicenseClient.GetLocalIPv4Address() + ":48191/Licensing";
                Assert.Equal(url, settings.Single(s => s.ParameterId == "PririVioLicensing").Data.DefaultValue);

                host.ConnectLive();
                Assert.Equal("Main AC", host.Text("thermostatName"));
                // The second site is renamed before the rebind. The name can then only become
                // "Upstairs AC" if the driver reads from the new address, because the first site
                // still reports "Main AC".
                second.Patch("{\"ac1\":{\"info\":{\"name\":\"Upstairs AC\"}}}");
                host.Device.DeviceProtocol.SetUserAttribute("DeviceIP", second.Address);
                DriverHost.WaitFor(() => host.Text("thermostatName") == "Upstairs AC", "the new site's unit");
            }
        }

        /// <summary>
        /// Zone 1 reports its own temperature and target, so its tile shows "23C → 23C". Only the
        /// unit driver shows mode controls.
        /// </summary>
        [Fact]
        public void ConnectShowsTheUnitAndZonesAsTheControllerReportsThem()
        {
            using (Site site = new Site())
            using (DriverHost unit = DriverHost.Create(site.Address).ConnectLive())
            using (DriverHost zone = DriverHost.Create(site.Address, zone: "1").ConnectLive())
            {
                Assert.Equal("OFF • COOL • 24C", unit.Text("tileStatus"));
                Assert.Equal("MAIN AC 1 • OFF • COOL • FAN LOW", unit.Text("controlStatus"));
                Assert.Equal("AC OFF", unit.Text("currentTemperatureLabel"));
                Assert.Equal("icCoolingRegular", unit.Text("modeIcon"));
                Assert.Equal("True", unit.Text("ModeControlsVisible"));
                Assert.Equal("Main AC Lounge", zone.Text("thermostatName"));
                Assert.Equal("23", zone.Text("currentTemperature"));
                Assert.Equal("CLOSED • 23C → 23C • COOL", zone.Text("tileStatus"));
                Assert.Equal("False", zone.Text("ModeControlsVisible"));

                // A change made at the wall tablet shows after the next 10 s poll.
                site.Patch("{\"ac1\":{\"info\":{\"mode\":\"heat\"}}}");
                // The 15000 ms limit leaves room for one full 10 s poll period after the patch.
                DriverHost.WaitFor(() => unit.Text("modeIcon") == "icFireOn", "the next poll", 15000);
            }
        }

        /// <summary>
        /// `HostCommand` returns `Success` before the controller confirms, so the CONFIRMED text is
        /// awaited. A second power-on is answered from the known state.
        /// </summary>
        [Fact]
        public void MainAcPowerIsConfirmedAndARepeatSaysAlready()
        {
            using (Site site = new Site())
            using (DriverHost host = DriverHost.Create(site.Address).ConnectLive())
            {
                Assert.Equal(OperationResultCode.Success, Code(host.Device.HostCommand("ACOn")));
                DriverHost.WaitFor(() => host.Text("commandFeedback") == "CONFIRMED • Main AC Power On", "confirmation");
                Assert.Equal("on", site.Info("state"));
                host.Device.ForceRoomACOn();
                // This is asserted without waiting, so the ALREADY feedback must be set before
                // `ForceRoomACOn` returns and nothing needs to reach the controller.
                Assert.Equal("ALREADY • Main AC is ON", host.Text("commandFeedback"));
                host.Device.HostRunOperation("PowerOff");
                DriverHost.WaitFor(() => site.Info("state") == "off" && host.Text("tileStatus") == "OFF • COOL • 24C", "power off");
            }
        }

        /// <summary>
        /// The same mode change is reached three ways: a command name ("Fan" gives vent), an
        /// operation name ("Dry") and a direct call (`ForceACmode`).
        /// </summary>
        [Fact]
        public void ModeCommandsSetTheUnitAndAZoneDriverRefuses()
        {
            using (Site site = new Site())
            using (DriverHost unit = DriverHost.Create(site.Address).ConnectLive())
            using (DriverHost zone = DriverHost.Create(site.Address, zone: "1").ConnectLive())
            {
                unit.Device.HostCommand("Fan");
                DriverHost.WaitFor(() => site.Info("mode") == "vent" && unit.Text("modeIcon") == "icFanOn", "vent mode");
                unit.Device.HostRunOperation("Dry");
                DriverHost.WaitFor(() => site.Info("mode") == "dry", "dry mode");
                unit.Device.ForceACmode("heat");
                DriverHost.WaitFor(() => site.Info("mode") == "heat", "heat mode");

                // The controller's mode is checked right after the refusal and is still "heat", so
                // the zone driver sent nothing.
                var refused = zone.Device.HostCommand("Cool");
                Assert.Equal("Mode is controlled by the Main AC device", Message(refused));
                Assert.Equal("heat", site.Info("mode"));
            }
        }

        [Fact]
        public void FanCommandsAndFanAutoSetTheUnitFan()
        {
            using (Site site = new Site())
            using (DriverHost host = DriverHost.Create(site.Address).ConnectLive())
            {
                // Fan speed is accepted as a lower-case command ("medium") and as operation names,
                // including one with a space ("Fan Auto").
                host.Device.HostCommand("medium");
                DriverHost.WaitFor(() => site.Info("fan") == "medium", "medium fan");
                host.Device.HostRunOperation("FanHigh");
                DriverHost.WaitFor(() => site.Info("fan") == "high", "high fan");
                host.Device.HostRunOperation("Fan Auto");
                DriverHost.WaitFor(() => site.Info("fan") == "auto" && host.Text("commandFeedback") == "CONFIRMED • Fan AUTO", "auto fan");
            }
        }

        /// <summary>
        /// The unit target of 40 is clamped to 32 before it is sent. On zone 1, three setpoint
        /// writes in quick succession end in a single patch carrying only the last value, 19.
        /// </summary>
        [Fact]
        public void TemperatureIsClampedAndTheSetpointSendsOnlyItsLastValue()
        {
            using (Site site = new Site())
            using (DriverHost unit = DriverHost.Create(site.Address).ConnectLive())
            using (DriverHost room = DriverHost.Create(site.Address, zone: "1").ConnectLive())
            using (DriverHost airflow = DriverHost.Create(site.Address, zone: "2").ConnectLive())
            {
                unit.Device.HostRunOperation("Set Temperature", "40");
                DriverHost.WaitFor(() => site.Info("setTemp") == "32", "the clamped target");

                room.Device.HostSetProperty("setpointCool", 20);
                room.Device.HostSetProperty("setpointHeat", 21);
                room.Device.HostSetProperty("setpointAuto", 19);
                DriverHost.WaitFor(() => site.Zone("z01", "setTemp") == "19", "the zone target");
                // The predicate counts the patches that set z01's target. Exactly one match proves
                // that neither 20 nor 21 was ever sent.
                Assert.Single(site.Controller.Patches, p => p.Contains("\"z01\":{\"setTemp\""));

                // Zone 2 is an airflow zone, so any setpoint write is refused with a message
                // instead of being sent.
                Assert.Equal("This zone is airflow-controlled, not temperature-controlled",
                    Message(airflow.Device.HostSetProperty("setpointCool", 25)));
            }
        }

        /// <summary>
        /// Zone 1 is the lounge and zone 3 is the bedroom, which is the MyZone and cannot be closed
        /// while it holds that role. The patch below clears `myZone` and closes z03, so the lounge
        /// becomes the only open zone.
        /// </summary>
        [Fact]
        public void OpeningAZoneTurnsTheUnitOnAndClosingTheLastOpenZoneTurnsItOff()
        {
            using (Site site = new Site())
            using (DriverHost lounge = DriverHost.Create(site.Address, zone: "1").ConnectLive())
            using (DriverHost bedroom = DriverHost.Create(site.Address, zone: "3").ConnectLive())
            {
                lounge.Device.HostCommand("ACOn");
                DriverHost.WaitFor(() => site.Zone("z01", "state") == "open" && site.Info("state") == "on", "zone open, unit on");
                Assert.Equal("MyZone cannot be closed", Message(bedroom.Device.HostCommand("ACOff")));

                // With the MyZone closed at the tablet, the lounge is the last open zone.
                site.Patch("{\"ac1\":{\"info\":{\"myZone\":0},\"zones\":{\"z03\":{\"state\":\"close\"}}}}");
                // The test waits until the bedroom driver has polled the closed state; otherwise
                // the lounge close could run while z03 still looks open.
                DriverHost.WaitFor(() => bedroom.Text("tileStatus").StartsWith("CLOSED", StringComparison.Ordinal), "bedroom closed", 15000);
                lounge.Device.ForceRoomZoneClose();
                DriverHost.WaitFor(() => site.Zone("z01", "state") == "close" && site.Info("state") == "off", "zone closed, unit off");
            }
        }

        /// <summary>
        /// Zone 2 is airflow-controlled: "low" gives 30 % and "FanHigh" gives 100 %. Temperature
        /// zones and the MyZone refuse manual airflow, each with its own message.
        /// </summary>
        [Fact]
        public void AirflowCommandsGiveThirtySixtyFiveAndOneHundredPercent()
        {
            using (Site site = new Site())
            using (DriverHost study = DriverHost.Create(site.Address, zone: "2").ConnectLive())
            using (DriverHost lounge = DriverHost.Create(site.Address, zone: "1").ConnectLive())
            using (DriverHost bedroom = DriverHost.Create(site.Address, zone: "3").ConnectLive())
            {
                study.Device.HostCommand("low");
                DriverHost.WaitFor(() => site.Zone("z02", "value") == "30", "30 %");
                study.Device.HostRunOperation("FanHigh");
                DriverHost.WaitFor(() => site.Zone("z02", "value") == "100" && study.Text("tileStatus") == "CLOSED • AIR 100% • COOL", "100 %");
                Assert.Equal("Temperature-controlled zones do not use manual airflow commands", Message(lounge.Device.HostCommand("medium")));
                Assert.Equal("MyZone airflow is controlled by MyAir", Message(bedroom.Device.HostCommand("medium")));

                // Reported airflow is rounded to the nearest 5 %.
                site.Patch("{\"ac1\":{\"zones\":{\"z02\":{\"value\":63}}}}");
                // 63 lies 2 from 65 and 3 from 60, so the tile shows 65 %.
                DriverHost.WaitFor(() => study.Text("tileStatus") == "CLOSED • AIR 65% • COOL", "65 %", 15000);
            }
        }

        /// <summary>
        /// Events are recorded as "Name=Value" strings. The snapshot taken on connect sets the
        /// starting state without raising any, which is why the list is still empty here.
        /// </summary>
        [Fact]
        public void EventsFireOnFeedbackChangesButNotOnTheFirstSnapshot()
        {
            using (Site site = new Site())
            using (DriverHost host = DriverHost.Create(site.Address).ConnectLive())
            {
                Assert.Empty(host.Events);
                host.Device.HostCommand("ACOn");
                DriverHost.WaitFor(() => host.Events.Contains("PowerOn=True"), "the PowerOn event");
                host.Device.HostCommand("high");
                DriverHost.WaitFor(() => host.Events.Contains("FanHigh=True"), "the FanHigh event");
                // This is not awaited: the fan left low when it went high, so "FanLow=False" must
                // be recorded by the time "FanHigh=True" is.
                Assert.Contains("FanLow=False", host.Events);
                host.Device.HostCommand("ACOff");
                DriverHost.WaitFor(() => host.Events.Contains("PowerOff=False"), "the PowerOff event");
            }
        }

        /// <summary>
        /// Drivers on the same address join one session keyed by that address, so a command sent by
        /// the zone driver shows on the unit driver.
        /// </summary>
        [Fact]
        public void DriversOnOneAddressShareOneSession()
        {
            using (Site site = new Site())
            using (DriverHost unit = DriverHost.Create(site.Address).ConnectLive())
            {
                // A driver that joins when the shared snapshot is over 3 s old and unchanged still gets it.
                Thread.Sleep(3500);
                // The join comes 3.5 s after the unit connected with nothing changed at the site,
                // so the zone driver must be handed the existing snapshot.
                using (DriverHost zone = DriverHost.Create(site.Address, zone: "1").ConnectLive())
                {
                    Assert.Equal(2, SiteSubscribers(site.Address));
                    zone.Device.HostRunOperation("PowerOn");
                    DriverHost.WaitFor(() => unit.Text("tileStatus") == "ON • COOL • 24C", "the unit driver to see the zone's command");

                    // A driver that starts while the site's only other driver stops joins a live session.
                    for (int i = 0; i < 2000; i++)
                    {
                        // The zone is stopped first, so the unit is the site's only subscriber as
                        // each round begins.
                        zone.Device.Transport.Stop();
                        // `Barrier(2)` holds each task at `SignalAndWait` until the other arrives,
                        // so the unit's stop and the zone's start run as close together as the
                        // scheduler allows, 2000 times.
                        using (Barrier together = new Barrier(2))
                            Task.WaitAll(Task.Run(() => { together.SignalAndWait(); unit.Device.Transport.Stop(); }),
                                Task.Run(() => { together.SignalAndWait(); zone.Device.Transport.Start(); }));
                        // Whichever call lands first, the zone must end up in a live session that
                        // counts it, and the unit must be gone.
                        Assert.Equal(1, SiteSubscribers(site.Address));
                        unit.Device.Transport.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the private static `Sessions` dictionary of `MyAirSiteHub` by reflection, so
        /// renaming that field breaks this helper. The non-generic `IDictionary` indexer gives null
        /// for an address with no session, which is reported as 0.
        /// </summary>
        internal static int SiteSubscribers(string address)
        {
            var sessions = (System.Collections.IDictionary)typeof(MyAirSiteHub).GetField("Sessions",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            MyAirSiteSession session = (MyAirSiteSession)sessions[address];
            return session == null ? 0 : session.SubscriberCount;
        }

        /// <summary>
        /// With the controller stopped, the first command finds it unreachable and the tile turns
        /// OFFLINE. Later commands are refused until a poll succeeds after the restart.
        /// </summary>
        [Fact]
        public void AnUnreachableControllerShowsOfflineUntilTheNextGoodPoll()
        {
            using (Site site = new Site())
            using (DriverHost host = DriverHost.Create(site.Address).ConnectLive())
            {
                site.Controller.Stop();
                // The result of this command is not checked; it only makes the driver try the
                // controller and discover it is down.
                host.Device.HostCommand("ACOn");
                DriverHost.WaitFor(() => host.Text("tileStatus") == "OFFLINE", "offline");
                Assert.Equal("MyAir controller is offline", Message(host.Device.HostCommand("ACOn")));
                site.Controller.Start(site.Address);
                DriverHost.WaitFor(() => host.Text("tileStatus") == "OFF • COOL • 24C", "back online", 15000);
            }
        }

        /// <summary>
        /// The host is not in a `using` block, because the test calls `Disconnect` and `Dispose` on
        /// its device separately and checks what each one releases.
        /// </summary>
        [Fact]
        public void DisconnectLeavesTheSiteAndDisposeReleasesTheLicensingShare()
        {
            using (Site site = new Site())
            {
                DriverHost host = DriverHost.Create(site.Address).ConnectLive();
                host.Device.Disconnect();
                DriverHost.WaitFor(() => SiteSubscribers(site.Address) == 0, "the site to be left");
                Assert.Equal("OFFLINE", host.Text("tileStatus"));
                Assert.Equal("False", host.Text("ButtonEnabled"));
                host.Device.Dispose();
                // After `Dispose`, nothing may accept connections on the licensing port 48191 any
                // more.
                Assert.False(LicensingTests.PageAnswers(), "the licensing page still answers");
            }
        }

        /// <summary>
        /// A new driver runs under the commissioning trial, and a manual check reports success with
        /// a message naming the test allowance.
        /// </summary>
        [Fact]
        public void LicenceCallsReportTheTrialAndACheckIsAccepted()
        {
            using (DriverHost host = DriverHost.Create())
            {
                Assert.Equal("http://" + PririVioLicenseClient.GetLocalIPv4Address() + ":48191/Licensing", host.Device.LicensingWebUrl);
                Assert.True(host.Device.IsPririVioLicensed);
                Assert.True(host.Device.PririVioLicenseStatus.CommissioningTrialActive);
                PririVioLicenseClient.OperationResult check = host.Device.ValidatePririVioLicenseNow();
                Assert.True(check.Success);
                Assert.Contains("test allowance", check.Message);
            }
        }
    

        [Fact]
        public void WithoutLicencePermissionEveryCommandIsRefused()
        {
            // Starting and disposing one driver first leaves a saved trial record for
            // `Store.Alter` to change.
            using (DriverHost first = DriverHost.Create()) Assert.True(first.Device.IsPririVioLicensed);
            Store.Alter();
            try
            {
                using (Site site = new Site())
                using (DriverHost host = DriverHost.Create(site.Address))
                {
                    // Plain `Connect` is used here, and the test later asserts that the feedback
                    // never reaches the live-synchronized text.
                    host.Device.Connect();
                    string expected = "PririVio license required. Open http://" + PririVioLicenseClient.GetLocalIPv4Address() +
                        ":48191/Licensing and validate an GALTENEX license.";
                    Assert.Equal(expected, Message(host.Device.HostCommand("ACOn")));
                    Assert.Equal(expected, Message(host.Device.HostSetProperty("setpointCool", 25)));
                    // The results of these two operations are not read; the empty `Patches` list
                    // shows that they, like the refused command and property write, sent nothing
                    // to the controller.
                    host.Device.HostRunOperation("PowerOn");
                    host.Device.HostRunOperation("Set Temperature", "25");
                    Assert.Empty(site.Controller.Patches);
                    Assert.NotEqual("LIVE • Feedback synchronized", host.Text("commandFeedback"));
                }
            }
            finally { Store.Clear(); }
        }
    }
}
