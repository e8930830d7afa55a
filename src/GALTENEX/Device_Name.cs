/*
 * Drives one Crestron extension-device tile for an air-conditioning controller, acting either as
 * the main AC unit or as one zone of it, depending on AsZoneController. Initialize builds the UI
 * properties, the licensing instance, the transport and the protocol. Connect starts the protocol
 * only once the licensing callback ApplyLicensePermission has granted permission; Disconnect, a
 * denial or Dispose stop it again. Commands from programming operations, DoCommand and setpoint
 * property writes are checked against the license, the connection and the zone role, and most are
 * recorded as a pending UI command before being sent through the transport. Polled system data
 * returns through ApplySystemData, which refreshes the cached AC and zone state under _stateLock,
 * redraws the app properties, confirms pending commands and raises power and fan events when
 * values change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using PririVio.Licensing;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace GALTENEX
{
    /// <summary>
    /// Implements IBasicInformation2 so the framework can fetch user attributes through the
    /// explicit interface method below, which forwards to the public RetrieveUserAttributes.
    /// </summary>
    public sealed class Device_Name : AExtensionDevice, Crestron.RAD.Common.Interfaces.IBasicInformation2
    {
        #region Attributes
        /// <summary>
        /// Payload for both EventZoneOn and EventZoneOff; IsZoneOpen carries whatever value the
        /// raise helper was given.
        /// </summary>
        public sealed class ZoneStatusEventArgs : EventArgs
        {
            public bool IsZoneOpen { get; set; }
        }
        /// <summary>
        /// Each fan event has its own args type. On a fan band change all three are raised
        /// together, and only the matching one carries true.
        /// </summary>
        public sealed class ZoneFanLowEventArgs : EventArgs
        {
            public bool IsFanLow { get; set; }
        }

        public sealed class ZoneFanMedEventArgs : EventArgs
        {
            public bool IsFanMed { get; set; }
        }

        public sealed class ZoneFanHighEventArgs : EventArgs
        {
            public bool IsFanHigh { get; set; }
        }

        /// <summary>
        /// Identifies which command is awaiting confirmation. UpdatePendingUiCommandFromFeedback
        /// compares a different cached value for each kind, and None means nothing is outstanding.
        /// </summary>
        private enum PendingUiCommandKind
        {
            None = 0,
            AcPower = 1,
            ZonePower = 2,
            AcMode = 3,
            AcFan = 4,
            ZoneAirflow = 5,
            AcTemperature = 6,
            ZoneTemperature = 7
        }

        /// <summary>
        /// These shared labels tie each programmable event to the operation that triggers it,
        /// through the ProgrammableEvent, TriggeredBy and ProgrammableOperation attributes.
        /// </summary>
        private const string Zone_Open_Label = @"PowerOn";
        private const string Zone_Close_Label = @"PowerOff";
        private const string Zone_Fan_Low = @"FanLow";
        private const string Zone_Fan_Medium = @"FanMedium";
        private const string Zone_Fan_High = @"FanHigh";

        /// <summary>
        /// Setpoint range in degrees Celsius, used by ClampTemperature and by the three setpoint
        /// property definitions. For example, 40 becomes 32 and 10 becomes 16.
        /// </summary>
        private const int MinTemp = 16;
        private const int MaxTemp = 32;
        /// <summary>
        /// Delay after the last setpoint change before SetpointTimerCallback sends it. Every new
        /// change restarts the full 350 ms.
        /// </summary>
        private const int SetpointDebounceMs = 350;

        private const string LicensePackageCode = "GALTENEX";
        private const string LicensePackageName = "GalteNex MyAir & MyAir+";
        /// <summary>
        /// Port used in the licensing page address that LicensingWebUrl builds.
        /// </summary>
        private const int LicenseWebPort = 48191;

        /// <summary>
        /// Both are built in Initialize. Either can stay null if its construction threw, which is
        /// why the command paths check Transport for null.
        /// </summary>
        internal Device_Name_Transport Transport;
        internal Device_Name_Protocol Protocol;

        /// <summary>
        /// ApplySystemData rewrites both flags on every feedback. Flow control is true for the AC
        /// driver or for a non-MyZone airflow zone, and MyZone protection is true for every zone
        /// except the MyZone itself.
        /// </summary>
        internal bool EnableFlowControl = true;
        internal bool EnableMyZoneProtect;

        /// <summary>
        /// Chooses the role. True drives one zone (Zone_Number) of the AC; false drives the AC unit
        /// itself (AC_Number). Most command and feedback paths branch on this flag.
        /// </summary>
        internal bool AsZoneController = true;

        /// <summary>
        /// Configuration and cached state are held as strings. The state strings hold Normalize
        /// output (trimmed, lower case), so comparisons such as ACState == "on" work.
        /// </summary>
        internal string IP_Address = @"0";
        /// <summary>
        /// Zone_Number is parsed by ParseZoneNumber and clamped to 1 through 10 by GetZoneKey.
        /// AC_Number is appended to "ac" to find the unit in the system data.
        /// </summary>
        internal string Zone_Number = @"0";
        internal string AC_Number = @"0";
        internal string roomName = @"Initialize";
        internal string ZoneState = @"0";
        internal string ACState = @"0";
        internal string ACMode = @"0";
        /// <summary>
        /// ACTemp and ZoneTemp are overwritten with clamped feedback values. SendTemperature also
        /// sets them before sending, so a repeated value is rejected as ALREADY. iTemp records the
        /// last setpoint requested from the app.
        /// </summary>
        internal int ACTemp;
        internal int iTemp;

        /// <summary>
        /// Zone airflow percentage after NormalizeAirflow, so it is a multiple of 5 from 5 to 100
        /// once zone feedback has arrived; it is zero for the AC driver.
        /// </summary>
        internal int FlowValue;
        internal string ACFanSpeed = @"0";
        internal int ZoneTemp;

        /// <summary>
        /// Starts as the range limits and is then overwritten by UpdateUiFromFeedback. Index 0
        /// holds the requested setpoint and index 1 the measured temperature.
        /// </summary>
        internal readonly int[] iSetpoints = new int[] { MinTemp, MaxTemp };

        /// <summary>
        /// CreateDeviceProperties must add every key used by SetBool, SetInt and SetString first.
        /// An unknown key throws from the dictionary lookup, and using a key with the wrong setter
        /// fails the cast.
        /// </summary>
        private readonly Dictionary<string, IPropertyValue> _properties =
            new Dictionary<string, IPropertyValue>();

        /// <summary>
        /// One-shot debounce timer, created stopped in the constructor. Change rearms it, and
        /// StopLicensedProtocol disarms it.
        /// </summary>
        private readonly Timer _setpointTimer;

        /// <summary>
        /// Guards _lastAc, _lastZone and the cached state fields while feedback is applied, and
        /// serialises the pending-command updates with them.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// The last AC and zone objects taken from system data. _lastZone is null for the AC
        /// driver, or when the configured zone was missing.
        /// </summary>
        private MyAirAircon _lastAc;
        private MyAirZone _lastZone;
        /// <summary>
        /// _connected mirrors the last SetConnectionState value. _hasFeedback becomes true after a
        /// complete feedback pass and is cleared on disconnect or when the AC or zone data is
        /// missing.
        /// </summary>
        private bool _connected;
        private bool _hasFeedback;
        /// <summary>
        /// The previous power state and fan band, which RaiseFeedbackEventsIfChanged uses to raise
        /// events only on a change.
        /// </summary>
        private string _lastFeedbackPower;
        private string _lastFeedbackFanBand;
        private int _zoneType = 1; // 0 = flow, anything else = temperature.
        /// <summary>
        /// The debounced setpoint waiting for the timer. The flag is cleared once the value is sent
        /// or when the protocol stops.
        /// </summary>
        private int _pendingSetpoint;
        private bool _setpointPending;

        // UI-only operating state. These values drive the Crestron mobile app layout,
        // visibility, enabled flags and button highlighting, including MyZone.
        private bool _isMyZone;
        /// <summary>
        /// The pending command record: its kind, the label shown in the app, the expected
        /// normalised text or number, and the UTC send time that triggers the WAITING message after
        /// 4.5 seconds.
        /// </summary>
        private PendingUiCommandKind _pendingUiCommand;
        private string _pendingUiLabel = string.Empty;
        private string _pendingUiExpected = string.Empty;
        private int _pendingUiExpectedNumber;
        private DateTime _pendingUiSinceUtc = DateTime.MinValue;

        /// <summary>
        /// Two locks are used. The lifecycle lock serialises start, stop and permission changes;
        /// the initialization lock serialises creating and disposing the licensing instance.
        /// </summary>
        private readonly object _licenseLifecycleLock = new object();
        private readonly object _licenseInitializationLock = new object();
        /// <summary>
        /// Health reported to the licensing instance through its Read method. It is updated by the
        /// connection, feedback and error paths.
        /// </summary>
        private readonly ObservedPackageHealth _health = new ObservedPackageHealth();

        private PackageInstance _licensing;
        /// <summary>
        /// _disposed and _permissionApplied are volatile because licensing callbacks and dispatched
        /// work read them outside the locks. _connectionRequested records the framework's
        /// Connect/Disconnect intent; _licensedProtocolStarted is true from a start attempt until
        /// the next stop.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _permissionApplied;
        private bool _connectionRequested;
        private bool _licensedProtocolStarted;
        #endregion

        /// <summary>
        /// Identifies this driver instance to the licensing runtime by its DriverID, formatted in
        /// invariant culture.
        /// </summary>
        internal string LicensingSourceId
        {
            get { return DriverID.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Callback given to the licensing instance; permission is kept only while the driver is
        /// not disposed. On denial it stops the protocol with framework notification and returns
        /// true only if the transport is confirmed stopped or absent; a failed stop returns false.
        /// On grant it starts the protocol if Connect was already requested, then sets the buttons
        /// to match the connection.
        /// </summary>
        private bool ApplyLicensePermission(bool allowed)
        {
            lock (_licenseLifecycleLock)
            {
                _permissionApplied = allowed && !_disposed;
                if (!_permissionApplied)
                {
                    if (!StopLicensedProtocol(true))
                        return false;
                    UpdateButtonEnable(false);
                    return Transport == null || Transport.IsStopped;
                }
                StartLicensedProtocolIfRequested();
                UpdateButtonEnable(_connected);
                return true;
            }
        }

        /// <summary>
        /// True only when the driver is not disposed, permission was applied, the licensing
        /// instance exists and it reports CanRun. Every command path checks this through
        /// LicenseAllowsRuntime.
        /// </summary>
        private bool LicensingPermitsRuntime
        {
            get
            {
                return !_disposed
                    && _permissionApplied
                    && _licensing != null
                    && _licensing.CanRun;
            }
        }

        /// <summary>
        /// The same conditions that TryDispatchOperational checks again when its work runs: not
        /// disposed, licensed, connect requested and protocol started.
        /// </summary>
        internal bool OperationalStartAllowed
        {
            get { return !_disposed && _permissionApplied && _connectionRequested && _licensedProtocolStarted; }
        }

        /// <summary>
        /// Passes the operation to the licensing instance's TryDispatch and returns its result, or
        /// returns false when there is no instance. The conditions are rechecked inside the
        /// lifecycle lock when the work runs, so an operation queued before a stop or Dispose is
        /// skipped.
        /// </summary>
        internal bool TryDispatchOperational(Action operation)
        {
            var instance = _licensing;
            return instance != null && instance.TryDispatch(() =>
            {
                lock (_licenseLifecycleLock)
                    if (!_disposed && _permissionApplied && _connectionRequested && _licensedProtocolStarted)
                        operation();
            });
        }

        /// <summary>
        /// Forwards to the health tracker; startupFailed marks errors that come from setup or
        /// start.
        /// </summary>
        internal void RecordRuntimeError(bool startupFailed = false)
        {
            _health.RecordRuntimeError(startupFailed);
        }

        /// <summary>
        /// Calls base.Connect and starts the protocol once every condition holds. The started flag
        /// is set before the attempt, so a repeated call returns early. If the start throws, the
        /// stop resets the flag and the error is recorded as a startup failure.
        /// </summary>
        private void StartLicensedProtocolIfRequested()
        {
            lock (_licenseLifecycleLock)
            {
                if (_disposed || !_connectionRequested || _licensedProtocolStarted || !_permissionApplied || Protocol == null)
                    return;
                _licensedProtocolStarted = true;
                _health.SetState(PackageHealth.Starting);
                try { base.Connect(); Protocol.Start(); LogDebug("Licensed GALTENEX runtime started."); }
                catch (Exception ex) { StopLicensedProtocol(false); RecordRuntimeError(true); LogDebug("Licensed protocol start failed: " + ex); }
            }
        }

        /// <summary>
        /// Clears the started flag and any pending setpoint, disarms the debounce timer, stops the
        /// protocol and then the transport, optionally calls base.Disconnect, and marks the driver
        /// offline. Returns whether the transport reports stopped; a throw is logged and recorded,
        /// and the method returns false.
        /// </summary>
        private bool StopLicensedProtocol(bool notifyFramework)
        {
            lock (_licenseLifecycleLock)
            {
                _licensedProtocolStarted = false;
                _setpointPending = false;
                _setpointTimer.Change(Timeout.Infinite, Timeout.Infinite);
                try
                {
                    if (Protocol != null) Protocol.Stop();
                    if (Transport != null) Transport.Stop();
                    if (notifyFramework) base.Disconnect();
                    SetConnectionState(false);
                    return Transport == null || Transport.IsStopped;
                }
                catch (Exception ex) { RecordRuntimeError(false); LogDebug("Licensed protocol stop failed: " + ex); return false; }
            }
        }

        /// <summary>
        /// Logs the blocked operation along with the license status when one is available. Reading
        /// the status is wrapped, so a failure there still leaves the default text.
        /// </summary>
        private bool LicenseAllowsRuntime(string operation)
        {
            bool allowed = LicensingPermitsRuntime;
            if (!allowed)
            {
                string status = "License unavailable";
                try { if (_licensing != null && _licensing.License != null) status = _licensing.License.Status; } catch {}
                LogDebug("Blocked by PririVio license [" + operation + "] Status=[" + status + "]");
            }
            return allowed;
        }

        /// <summary>
        /// Error result for blocked commands. The message points to the licensing page when
        /// LicensingWebUrl returns an address, and to the processor log when it is empty.
        /// </summary>
        private IOperationResult LicenseRequiredResult()
        {
            string url = LicensingWebUrl;
            string message = string.IsNullOrWhiteSpace(url)
                ? "PririVio license required. The local licensing web page is unavailable; check the processor log for the direct HTTP listener error."
                : "PririVio license required. Open " + url + " and validate an " + LicensePackageCode + " license.";

            return new OperationResult(OperationResultCode.Error, message);
        }

        /// <summary>
        /// Empty when there is no licensing instance or its web listener is unavailable; otherwise
        /// the processor's local IPv4 address with LicenseWebPort. Reading it may create the
        /// licensing instance.
        /// </summary>
        public string LicensingWebUrl
        {
            get
            {
                InitializeLicensing();
                return _licensing == null ? string.Empty : _licensing.WebAvailable ? "http://" + PririVioLicenseClient.GetLocalIPv4Address() + ":" + LicenseWebPort.ToString() + "/Licensing" : string.Empty;
            }
        }

        /// <summary>
        /// These public members all call InitializeLicensing first, so reading any of them can
        /// create the licensing instance.
        /// </summary>
        public bool IsPririVioLicensed { get { InitializeLicensing(); return LicensingPermitsRuntime; } }

        public PririVioLicenseClient.Snapshot PririVioLicenseStatus
        {
            get
            {
                InitializeLicensing();
                return _licensing == null ? null : _licensing.License;
            }
        }

        /// <summary>
        /// Runs a license check immediately. Returns a failure result when the licensing runtime
        /// could not be created.
        /// </summary>
        public PririVioLicenseClient.OperationResult ValidatePririVioLicenseNow()
        {
            InitializeLicensing();
            return _licensing != null ? _licensing.CheckLicense() : PririVioLicenseClient.OperationResult.Fail("The PririVio licensing runtime is unavailable.");
        }

        #region HVAC demand zone lifecycle
        /// <summary>
        /// Records the request before the license check, so a permission granted later through
        /// ApplyLicensePermission still starts the protocol. When blocked, it only marks the driver
        /// offline.
        /// </summary>
        public override void Connect()
        {
            _connectionRequested = true;
            InitializeLicensing();
            if (!LicenseAllowsRuntime("Connect"))
            {
                SetConnectionState(false);
                return;
            }

            // The start runs through TryDispatch rather than being called directly.
            _licensing.TryDispatch(StartLicensedProtocolIfRequested);
        }

        /// <summary>
        /// Clears the request first, so a later permission grant does not restart the protocol. The
        /// stop is dispatched through licensing when an instance exists, and run directly
        /// otherwise.
        /// </summary>
        public override void Disconnect()
        {
            _connectionRequested = false;
            var instance = _licensing;
            if (instance != null)
                instance.TryDispatch(() => StopLicensedProtocol(true));
            else
                StopLicensedProtocol(true);
        }

        /// <summary>
        /// Runs only once. With a licensing instance it disposes that instance. Without one it
        /// stops directly and throws if the transport stop is not confirmed, leaving _disposed
        /// false so Dispose can be called again. It then drops the instance and disposes the timer
        /// and the base.
        /// </summary>
        public override void Dispose()
        {
            lock (_licenseInitializationLock)
            {
                if (_disposed) return;
                _connectionRequested = false;
                if (_licensing != null) _licensing.Dispose();
                else if (!StopLicensedProtocol(false)) throw new InvalidOperationException("Transport stop not confirmed.");
                _disposed = true;
                _licensing = null;
                _setpointTimer.Dispose();
                base.Dispose();
            }
        }

        /// <summary>
        /// Health is always updated, even when the connection value is unchanged: Offline when
        /// disconnected, Ready after feedback, Starting otherwise. The UI text and flags below
        /// change only on an actual transition.
        /// </summary>
        internal void SetConnectionState(bool connected)
        {
            if (!connected)
                _hasFeedback = false;

            _health.SetState(!connected
                ? PackageHealth.Offline
                : _hasFeedback ? PackageHealth.Ready : PackageHealth.Starting);

            if (_connected == connected)
                return;

            _connected = connected;
            Connected = connected;

            // Going offline overwrites the status text and disables the controls. Going online
            // changes no text here, because the next feedback pass redraws it.
            if (!connected)
            {
                SetString("tileStatus", "OFFLINE");
                SetString("controlStatus", "MyAir controller offline");
                SetString("controlHint", "Check the tablet IP address, network and TCP port 2025.");
                SetString("commandFeedback", "OFFLINE • Commands are disabled");

                SetBool("ThermostatEnabled", false);
                SetBool("ModeControlsEnabled", false);
                SetBool("FanControlsEnabled", false);
                SetBool("PowerOnEnabled", false);
                SetBool("PowerOffEnabled", false);
            }

            UpdateButtonEnable(connected);
        }
        #endregion

        #region Construction / discovery
        /// <summary>
        /// The timer starts with infinite due time and period, so nothing fires until a setpoint is
        /// scheduled.
        /// </summary>
        public Device_Name()
        {
            _setpointTimer = new Timer(SetpointTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Order matters here. The properties must exist before SetDefaultPropertyValues and before
        /// InitializeLicensing, whose failure path calls UpdateButtonEnable. Transport and protocol
        /// errors are logged and recorded as startup failures rather than thrown, so Protocol may
        /// be built with a null Transport.
        /// </summary>
        public void Initialize()
        {
            // Keep only Crestron's built-in driver log active.
            EnableLogging = true;

            CreateDeviceProperties();
            SetDefaultPropertyValues();
            InitializeLicensing();

            try
            {
                // The logging and debug flags are copied from the driver's internal settings.
                Transport = new Device_Name_Transport(this)
                {
                    EnableLogging   = InternalEnableLogging,
                    CustomLogger    = InternalCustomLogger,
                    EnableRxDebug   = InternalEnableRxDebug,
                    EnableTxDebug   = InternalEnableTxDebug
                };

                ConnectionTransport = Transport;
            }
            catch (Exception ex)
            {
                RecordRuntimeError(true);
                LogDebug("Initialize - transport setup failed: " + ex);
            }

            try
            {
                Protocol = new Device_Name_Protocol(Transport, Id)
                {
                    EnableLogging = InternalEnableLogging,
                    CustomLogger  = InternalCustomLogger
                };

                DeviceProtocol = Protocol;
                // DriverData is passed to the protocol after the protocol is registered as
                // DeviceProtocol.
                DeviceProtocol.Initialize(DriverData);
            }
            catch (Exception ex)
            {
                RecordRuntimeError(true);
                LogDebug("Initialize - protocol setup failed: " + ex);
            }
        }

        /// <summary>
        /// Registers every property the setters use. The three setpoint properties carry the
        /// MinTemp to MaxTemp range with a step of 1.
        /// </summary>
        private void CreateDeviceProperties()
        {
            _properties["ButtonEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "ButtonEnabled",
                    "ButtonEnabled",
                    DevicePropertyType.Boolean));

            _properties["heatModeEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "heatModeEnabled",
                    "heatModeEnabled",
                    DevicePropertyType.Boolean));

            _properties["coolModeEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "coolModeEnabled",
                    "coolModeEnabled",
                    DevicePropertyType.Boolean));

            _properties["autoModeEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "autoModeEnabled",
                    "autoModeEnabled",
                    DevicePropertyType.Boolean));

            _properties["temperatureUnits"] = CreateProperty<string>(
                new PropertyDefinition(
                    "temperatureUnits",
                    "temperatureUnits",
                    DevicePropertyType.String));

            _properties["thermostatName"] = CreateProperty<string>(
                new PropertyDefinition(
                    "thermostatName",
                    "^thermostatName",
                    DevicePropertyType.String));

            _properties["setpointAuto"] = CreateProperty<int>(
                new PropertyDefinition(
                    "setpointAuto",
                    "setpointAuto",
                    DevicePropertyType.Number,
                    MinTemp,
                    MaxTemp,
                    1));

            _properties["setpointCool"] = CreateProperty<int>(
                new PropertyDefinition(
                    "setpointCool",
                    "setpointCool",
                    DevicePropertyType.Number,
                    MinTemp,
                    MaxTemp,
                    1));

            _properties["setpointHeat"] = CreateProperty<int>(
                new PropertyDefinition(
                    "setpointHeat",
                    "setpointHeat",
                    DevicePropertyType.Number,
                    MinTemp,
                    MaxTemp,
                    1));

            _properties["modeIcon"] = CreateProperty<string>(
                new PropertyDefinition(
                    "modeIcon",
                    "modeIcon",
                    DevicePropertyType.String));

            _properties["currentTemperature"] = CreateProperty<int>(
                new PropertyDefinition(
                    "currentTemperature",
                    "currentTemperature",
                    DevicePropertyType.Number));

            _properties["currentTemperatureLabel"] = CreateProperty<string>(
                new PropertyDefinition(
                    "currentTemperatureLabel",
                    "currentTemperatureLabel",
                    DevicePropertyType.String));

            _properties["tileStatus"] = CreateProperty<string>(
                new PropertyDefinition(
                    "tileStatus",
                    "tileStatus",
                    DevicePropertyType.String));

            _properties["statusTitle"] = CreateProperty<string>(
                new PropertyDefinition(
                    "statusTitle",
                    "statusTitle",
                    DevicePropertyType.String));

            _properties["controlStatus"] = CreateProperty<string>(
                new PropertyDefinition(
                    "controlStatus",
                    "controlStatus",
                    DevicePropertyType.String));

            _properties["controlHint"] = CreateProperty<string>(
                new PropertyDefinition(
                    "controlHint",
                    "controlHint",
                    DevicePropertyType.String));

            // Explicit command/action result for the app.
            _properties["commandFeedback"] = CreateProperty<string>(
                new PropertyDefinition(
                    "commandFeedback",
                    "commandFeedback",
                    DevicePropertyType.String));

            _properties["ThermostatVisible"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "ThermostatVisible",
                    "ThermostatVisible",
                    DevicePropertyType.Boolean));

            _properties["ThermostatEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "ThermostatEnabled",
                    "ThermostatEnabled",
                    DevicePropertyType.Boolean));

            _properties["ModeControlsVisible"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "ModeControlsVisible",
                    "ModeControlsVisible",
                    DevicePropertyType.Boolean));

            _properties["ModeControlsEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "ModeControlsEnabled",
                    "ModeControlsEnabled",
                    DevicePropertyType.Boolean));

            _properties["FanControlsVisible"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "FanControlsVisible",
                    "FanControlsVisible",
                    DevicePropertyType.Boolean));

            _properties["FanControlsEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "FanControlsEnabled",
                    "FanControlsEnabled",
                    DevicePropertyType.Boolean));

            _properties["PowerOnEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "PowerOnEnabled",
                    "PowerOnEnabled",
                    DevicePropertyType.Boolean));

            _properties["PowerOffEnabled"] = CreateProperty<bool>(
                new PropertyDefinition(
                    "PowerOffEnabled",
                    "PowerOffEnabled",
                    DevicePropertyType.Boolean));
        }

        /// <summary>
        /// Starts the tile with its controls disabled, auto mode highlighted and 22 for every
        /// setpoint and the temperature, then commits once. Feedback replaces these values.
        /// </summary>
        private void SetDefaultPropertyValues()
        {
            SetBool("ButtonEnabled", false);
            SetBool("heatModeEnabled", false);
            SetBool("coolModeEnabled", false);
            SetBool("autoModeEnabled", true);

            SetString("temperatureUnits", "Celsius");
            SetString("thermostatName", string.Empty);

            SetInt("setpointAuto", 22);
            SetInt("setpointCool", 22);
            SetInt("setpointHeat", 22);

            SetString("modeIcon", "icClimateRegular");
            SetInt("currentTemperature", 22);
            SetString("currentTemperatureLabel", "OFF");

            // UI defaults - successful feedback will replace these.
            SetString("tileStatus", "CONNECTING");
            SetString("statusTitle", "MyAir Status");
            SetString("controlStatus", "Waiting for controller feedback");
            SetString("controlHint", "Controls will adapt automatically to the configured AC / zone");
            SetString("commandFeedback", "Waiting for live feedback");

            SetBool("ThermostatVisible", true);
            SetBool("ThermostatEnabled", false);

            SetBool("ModeControlsVisible", false);
            SetBool("ModeControlsEnabled", false);

            SetBool("FanControlsVisible", false);
            SetBool("FanControlsEnabled", false);

            SetBool("PowerOnEnabled", false);
            SetBool("PowerOffEnabled", false);

            Commit();
        }

        /// <summary>
        /// Adds the processor's local IPv4 address to the base attribute list through the installer
        /// settings helper.
        /// </summary>
        public List<UserAttribute> RetrieveUserAttributes()
        {
            return InstallerLicensingSettings.WithProcessorAddress(
                base.RetrieveUserAttributes(),
                PririVioLicenseClient.GetLocalIPv4Address());
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the public method above.
        /// </summary>
        System.Collections.Generic.List<Crestron.RAD.Common.UserAttribute>
        Crestron.RAD.Common.Interfaces.IBasicInformation2.RetrieveUserAttributes()
        {
            return RetrieveUserAttributes();
        }

        /// <summary>
        /// Creates the licensing instance at most once and never after dispose, passing the source
        /// id, the health reader and ApplyLicensePermission. The log line reads LicensingWebUrl,
        /// which calls back into this method; the lock is re-entrant and _licensing is already set,
        /// so that nested call returns early.
        /// </summary>
        private void InitializeLicensing()
        {
            lock (_licenseInitializationLock)
            {
                if (_licensing != null || _disposed) return;
                try
                {
                    _licensing = PririVioLicenseRuntime.Attach(
                        GalteNexInstallation.Definition,
                        new PackageInstance(LicensingSourceId, _health.Read, ApplyLicensePermission));
                    LogDebug(_licensing.WebAvailable ? "Licensing page: " + LicensingWebUrl : "Licensing listener unavailable: " + _licensing.WebError);
                }
                catch (Exception ex)
                {
                    // On failure with no instance, permission is withdrawn and the buttons are
                    // disabled. Because _licensing stays null, a later call tries to attach again.
                    if (_licensing == null) _permissionApplied = false;
                    LogDebug("PririVio licensing initialization failed: " + ex);
                    UpdateButtonEnable(false);
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised from RaiseFeedbackEventsIfChanged when the reported power changes to on or open.
        /// </summary>
        [ProgrammableEvent(Zone_Open_Label)]
        [TriggeredBy(Zone_Open_Label)]
        public event EventHandler<ZoneStatusEventArgs> EventZoneOn;

        [ProgrammableEvent(Zone_Close_Label)]
        [TriggeredBy(Zone_Close_Label)]
        public event EventHandler<ZoneStatusEventArgs> EventZoneOff;

        /// <summary>
        /// The fan events fire together on each fan band change, whether the band comes from the AC
        /// fan speed or from the zone airflow.
        /// </summary>
        [ProgrammableEvent(Zone_Fan_Low)]
        [TriggeredBy(Zone_Fan_Low)]
        public event EventHandler<ZoneFanLowEventArgs> EventFanLow;

        [ProgrammableEvent(Zone_Fan_Medium)]
        [TriggeredBy(Zone_Fan_Medium)]
        public event EventHandler<ZoneFanMedEventArgs> EventFanMed;

        [ProgrammableEvent(Zone_Fan_High)]
        [TriggeredBy(Zone_Fan_High)]
        public event EventHandler<ZoneFanHighEventArgs> EventFanHigh;

        /// <summary>
        /// Each raise helper copies the delegate to a local before the null check and the call.
        /// </summary>
        private void RaiseOpenEvent(bool value)
        {
            var handler = EventZoneOn;
            if (handler != null)
                handler(this, new ZoneStatusEventArgs { IsZoneOpen = value });
        }

        private void RaiseCloseEvent(bool value)
        {
            var handler = EventZoneOff;
            if (handler != null)
                handler(this, new ZoneStatusEventArgs { IsZoneOpen = value });
        }

        private void RaiseFanLowEvent(bool value)
        {
            var handler = EventFanLow;
            if (handler != null)
                handler(this, new ZoneFanLowEventArgs { IsFanLow = value });
        }

        private void RaiseFanMedEvent(bool value)
        {
            var handler = EventFanMed;
            if (handler != null)
                handler(this, new ZoneFanMedEventArgs { IsFanMed = value });
        }

        private void RaiseFanHighEvent(bool value)
        {
            var handler = EventFanHigh;
            if (handler != null)
                handler(this, new ZoneFanHighEventArgs { IsFanHigh = value });
        }
        #endregion

        #region Programming commands
        /// <summary>
        /// In the AC role, SetPowerInternal sends main AC power instead of a zone state.
        /// </summary>
        [ProgrammableOperation(Zone_Open_Label)]
        public void OpenZone()
        {
            SetPowerInternal(true);
        }

        [ProgrammableOperation(Zone_Close_Label)]
        public void CloseZone()
        {
            SetPowerInternal(false);
        }

        /// <summary>
        /// Low, medium and high become AC fan names in the AC role and 30, 65 and 100 percent
        /// airflow in the zone role, the same values DoCommand uses.
        /// </summary>
        [ProgrammableOperation(Zone_Fan_Low)]
        private void ForceFanLow()
        {
            SetFanOrFlowInternal("low", 30);
        }

        [ProgrammableOperation(Zone_Fan_Medium)]
        private void ForceFanMed()
        {
            SetFanOrFlowInternal("medium", 65);
        }

        [ProgrammableOperation(Zone_Fan_High)]
        private void ForceFanHigh()
        {
            SetFanOrFlowInternal("high", 100);
        }

        public void ForceRoomZoneOpen()
        {
            SetPowerInternal(true);
        }

        public void ForceRoomZoneClose()
        {
            SetPowerInternal(false);
        }

        /// <summary>
        /// Sends main AC power regardless of AsZoneController. Outcomes show up only as the app
        /// message.
        /// </summary>
        public void ForceRoomACOn()
        {
            SendMainAcPower(true);
        }

        public void ForceRoomACOff()
        {
            SendMainAcPower(false);
        }

        /// <summary>
        /// SetModeInternal normalises the string and rejects anything other than cool, heat, vent
        /// or dry.
        /// </summary>
        public void ForceACmode(string state)
        {
            SetModeInternal(state);
        }

        [ProgrammableOperation("Cool")]
        public void ActionCool()
        {
            SetModeInternal("cool");
        }

        [ProgrammableOperation("Heat")]
        public void ActionHeat()
        {
            SetModeInternal("heat");
        }

        [ProgrammableOperation("Vent")]
        public void ActionVent()
        {
            SetModeInternal("vent");
        }

        [ProgrammableOperation("Dry")]
        public void ActionDry()
        {
            SetModeInternal("dry");
        }

        /// <summary>
        /// Fan auto is handled here rather than in SetFanOrFlowInternal. Zone drivers only get a
        /// message, and an AC already on auto is not sent the command again.
        /// </summary>
        [ProgrammableOperation("Fan Auto")]
        public void ActionFanAuto()
        {
            if (!LicenseAllowsRuntime("Fan Auto"))
                return;

            if (AsZoneController)
            {
                MarkUiMessage("MAIN AC ONLY • Fan speed belongs to AC" + AC_Number);
                return;
            }

            if (Transport == null || !_connected)
                return;

            if (ACFanSpeed == "auto")
            {
                MarkUiMessage("ALREADY • Fan is AUTO");
                return;
            }

            MarkPendingUiCommand(PendingUiCommandKind.AcFan, "Fan AUTO", "auto", 0);
            Transport.SetAcFan("auto");
        }

        /// <summary>
        /// The value is clamped here and again in SendTemperature. It is sent immediately, without
        /// the debounce used by the setpoint properties.
        /// </summary>
        [ProgrammableOperation("Set Temperature")]
        public void ActionSetTemperature(int temperature)
        {
            SendTemperature(ClampTemperature(temperature));
        }
        #endregion

        #region Device method handlers
        /// <summary>
        /// Every command is license-checked first, and exceptions are recorded and returned as a
        /// generic error. Command names are case sensitive. "Fan" selects vent mode, and
        /// "ACOn"/"ACOff" go through SetPowerInternal, which opens or closes the zone in the zone
        /// role.
        /// </summary>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            try
            {
                if (!LicenseAllowsRuntime("Command " + (command ?? string.Empty)))
                    return LicenseRequiredResult();

                switch (command)
                {
                    case "low":
                        return SetFanOrFlowInternal("low", 30);
                    case "medium":
                        return SetFanOrFlowInternal("medium", 65);
                    case "high":
                        return SetFanOrFlowInternal("high", 100);

                    case "Fan":
                        return SetModeInternal("vent");
                    case "Dry":
                        return SetModeInternal("dry");
                    case "Cool":
                        return SetModeInternal("cool");
                    case "Heat":
                        return SetModeInternal("heat");

                    case "ACOn":
                        return SetPowerInternal(true);
                    case "ACOff":
                        return SetPowerInternal(false);

                    default:
                        return new OperationResult(OperationResultCode.Error, "Unsupported command: " + command);
                }
            }
            catch (Exception ex)
            {
                RecordRuntimeError();
                LogDebug("DoCommand failed: " + ex);
                return new OperationResult(OperationResultCode.Error, "Command failed");
            }
        }

        /// <summary>
        /// Checks the license, then the connection, then the role. The AC role sends power and
        /// reports success at once. The zone role needs zone feedback, refuses to close the MyZone
        /// and skips a state already reached. Otherwise it sends the zone state with two flags:
        /// turn the AC on when opening a zone while the AC is not on, and turn it off when closing
        /// the last open zone.
        /// </summary>
        private IOperationResult SetPowerInternal(bool on)
        {
            if (!LicenseAllowsRuntime(on ? "Power On" : "Power Off"))
                return LicenseRequiredResult();

            if (Transport == null || !_connected)
                return new OperationResult(OperationResultCode.Error, "MyAir controller is offline");

            if (!AsZoneController)
            {
                // AC demand clients report in the Main zone. They must never be sent a Zone 30 or Z30 action.
                SendMainAcPower(on);
                return new OperationResult(OperationResultCode.Success);
            }

            if (_lastZone == null)
                return new OperationResult(OperationResultCode.Error, "Zone feedback is not available yet");

            if (_isMyZone && !on)
            {
                MarkUiMessage("LOCKED • MyZone must remain open");
                return new OperationResult(OperationResultCode.Error, "MyZone cannot be closed");
            }

            string desiredState = on ? "open" : "close";

            if (ZoneState == desiredState)
            {
                MarkUiMessage("ALREADY • Zone is " + desiredState.ToUpperInvariant());
                return new OperationResult(OperationResultCode.Success);
            }

            // For example, closing z02 while every other zone is closed sets the second flag; if
            // z05 is still open, the flag stays false.
            bool turnOnAc = on && ACState != "on";
            bool turnOffAcWhenZoneCloses = !on && ShouldTurnAcOffWhenThisZoneCloses();

            MarkPendingUiCommand(
                PendingUiCommandKind.ZonePower,
                on ? "Opening zone" : "Closing zone",
                desiredState,
                0);

            Transport.SetZoneState(
                GetZoneKey(),
                desiredState,
                turnOnAc,
                turnOffAcWhenZoneCloses);

            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// Returns nothing. The blocked, offline and already-in-state cases leave either a message
        /// or nothing.
        /// </summary>
        private void SendMainAcPower(bool on)
        {
            if (!LicenseAllowsRuntime(on ? "AC On" : "AC Off"))
                return;

            if (Transport == null || !_connected)
                return;

            string desiredState = on ? "on" : "off";

            if (ACState == desiredState)
            {
                MarkUiMessage("ALREADY • Main AC is " + desiredState.ToUpperInvariant());
                return;
            }

            MarkPendingUiCommand(
                PendingUiCommandKind.AcPower,
                on ? "Main AC Power On" : "Main AC Power Off",
                desiredState,
                0);

            Transport.SetAcState(desiredState);
        }

        /// <summary>
        /// Mode is global to the AC, so zone drivers are refused. The mode is normalised first, so
        /// " Cool " becomes "cool".
        /// </summary>
        private IOperationResult SetModeInternal(string mode)
        {
            if (!LicenseAllowsRuntime("Set Mode"))
                return LicenseRequiredResult();

            if (Transport == null || !_connected)
                return new OperationResult(OperationResultCode.Error, "MyAir controller is offline");

            if (AsZoneController)
            {
                MarkUiMessage("MAIN AC ONLY • Zone mode follows AC" + AC_Number);
                return new OperationResult(OperationResultCode.Error, "Mode is controlled by the Main AC device");
            }

            mode = Normalize(mode);
            if (mode != "cool" && mode != "heat" && mode != "vent" && mode != "dry")
                return new OperationResult(OperationResultCode.Error, "Unsupported mode");

            if (ACMode == mode)
            {
                MarkUiMessage("ALREADY • Mode is " + GetModeLabel(mode));
                return new OperationResult(OperationResultCode.Success);
            }

            MarkPendingUiCommand(
                PendingUiCommandKind.AcMode,
                "Mode " + GetModeLabel(mode),
                mode,
                0);

            Transport.SetAcMode(mode);
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// In the AC role it normalises the fan name, skips a repeat and otherwise sends it; the
        /// airflow argument is unused there. In the zone role it refuses the MyZone and temperature
        /// zones. Otherwise it normalises the airflow (63 becomes 65) and sends it unless it
        /// already matches.
        /// </summary>
        private IOperationResult SetFanOrFlowInternal(string fan, int airflow)
        {
            if (!LicenseAllowsRuntime("Set Fan/Airflow"))
                return LicenseRequiredResult();

            if (Transport == null || !_connected)
                return new OperationResult(OperationResultCode.Error, "MyAir controller is offline");

            if (!AsZoneController)
            {
                fan = Normalize(fan);

                if (ACFanSpeed == fan)
                {
                    MarkUiMessage("ALREADY • Fan is " + fan.ToUpperInvariant());
                    return new OperationResult(OperationResultCode.Success);
                }

                MarkPendingUiCommand(
                    PendingUiCommandKind.AcFan,
                    "Fan " + fan.ToUpperInvariant(),
                    fan,
                    0);

                Transport.SetAcFan(fan);
                return new OperationResult(OperationResultCode.Success);
            }

            if (_isMyZone)
            {
                MarkUiMessage("LOCKED • MyZone airflow is automatic");
                return new OperationResult(OperationResultCode.Error, "MyZone airflow is controlled by MyAir");
            }

            if (_zoneType != 0)
            {
                MarkUiMessage("AUTOMATIC • Temperature zone airflow is controlled by MyAir");
                return new OperationResult(OperationResultCode.Error, "Temperature-controlled zones do not use manual airflow commands");
            }

            int normalizedFlow = NormalizeAirflow(airflow);

            if (FlowValue == normalizedFlow)
            {
                MarkUiMessage("ALREADY • Airflow is " + normalizedFlow.ToString() + "%");
                return new OperationResult(OperationResultCode.Success);
            }

            MarkPendingUiCommand(
                PendingUiCommandKind.ZoneAirflow,
                "Airflow " + normalizedFlow.ToString() + "%",
                string.Empty,
                normalizedFlow);

            Transport.SetZoneAirflow(GetZoneKey(), normalizedFlow);
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// Scans the last AC snapshot for any other zone reporting open, comparing keys without
        /// regard to case. Without a snapshot it returns false, so missing data never turns the AC
        /// off.
        /// </summary>
        private bool ShouldTurnAcOffWhenThisZoneCloses()
        {
            if (_lastAc == null || _lastAc.Zones == null)
                return false;

            string thisZoneKey = GetZoneKey();

            foreach (var zoneItem in _lastAc.Zones)
            {
                if (string.Equals(zoneItem.Key, thisZoneKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                var zone = zoneItem.Value;
                if (zone != null && Normalize(zone.State) == "open")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only the three setpoint keys are acted on; other keys succeed with no effect. The value
        /// is converted and clamped (40 becomes 32), and a conversion failure returns an error.
        /// Success is returned whether or not the dispatch took place.
        /// </summary>
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            int requested;

            if (!LicenseAllowsRuntime("Set Driver Property"))
                return LicenseRequiredResult();

            if (propertyKey != "setpointHeat" &&
                propertyKey != "setpointCool" &&
                propertyKey != "setpointAuto")
            {
                return new OperationResult(OperationResultCode.Success);
            }

            try
            {
                requested = ClampTemperature(Convert.ToInt32(value));
            }
            catch
            {
                return new OperationResult(OperationResultCode.Error, "Invalid temperature");
            }

            if (AsZoneController && _zoneType == 0)
                return new OperationResult(OperationResultCode.Error, "This zone is airflow-controlled, not temperature-controlled");

            // Debounce the slider/encoder. The app can move through every value quickly,
            // but only the final value is sent. The operation itself does NOT block;
            // it schedules one worker-thread send 350 ms after the last UI change.
            TryDispatchOperational(() =>
            {
                // This runs inside the lifecycle lock. Each call overwrites the pending value and
                // restarts the 350 ms countdown, so a slider passing 20, 21 and 22 within that
                // window sends only 22.
                _setpointPending = true;
                _pendingSetpoint = requested;
                iTemp = requested;
                MarkUiMessage("ADJUSTING • Target " + requested.ToString() + "°C");
                _setpointTimer.Change(SetpointDebounceMs, Timeout.Infinite);
            });
            return new OperationResult(OperationResultCode.Success);
        }

        protected override IOperationResult SetDriverPropertyValue<T>(
            string objectId,
            string propertyKey,
            T value)
        {
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// The send is dispatched again so it happens only while the runtime is still started.
        /// After a stop has cleared the flag, a late timer fire does nothing.
        /// </summary>
        private void SetpointTimerCallback(object state)
        {
            TryDispatchOperational(() =>
            {
                if (!_setpointPending)
                    return;

                _setpointPending = false;
                SendTemperature(_pendingSetpoint);
            });
        }

        /// <summary>
        /// Clamps again, then branches on the role; airflow zones do not use setpoints. The cached
        /// target is updated before sending, so a second identical request is reported as ALREADY
        /// even before feedback arrives. The pending record keeps the number for confirmation.
        /// </summary>
        private void SendTemperature(int temperature)
        {
            if (!LicenseAllowsRuntime("Set Temperature"))
                return;

            if (Transport == null || !_connected)
                return;

            temperature = ClampTemperature(temperature);

            if (AsZoneController)
            {
                if (_zoneType == 0)
                {
                    MarkUiMessage("AIRFLOW ZONE • Temperature setpoint is not used");
                    return;
                }

                if (ZoneTemp == temperature)
                {
                    MarkUiMessage("ALREADY • Zone target is " + temperature.ToString() + "°C");
                    return;
                }

                ZoneTemp = temperature;

                MarkPendingUiCommand(
                    PendingUiCommandKind.ZoneTemperature,
                    (_isMyZone ? "MyZone target " : "Zone target ") + temperature.ToString() + "°C",
                    string.Empty,
                    temperature);

                Transport.SetZoneTemperature(GetZoneKey(), temperature);
            }
            else
            {
                if (ACTemp == temperature)
                {
                    MarkUiMessage("ALREADY • Main AC target is " + temperature.ToString() + "°C");
                    return;
                }

                ACTemp = temperature;

                MarkPendingUiCommand(
                    PendingUiCommandKind.AcTemperature,
                    "Main AC target " + temperature.ToString() + "°C",
                    string.Empty,
                    temperature);

                Transport.SetAcTemperature(temperature);
            }
        }
        #endregion

        #region Feedback
        /// <summary>
        /// Entry point for parsed system data. The unit is found under "ac" plus AC_Number, so
        /// AC_Number "1" looks up "ac1". A missing AC marks health Failed and leaves the previous
        /// cache untouched.
        /// </summary>
        internal void ApplySystemData(MyAirSystemData systemData)
        {
            if (systemData == null || systemData.Aircons == null)
                return;

            MyAirAircon ac;
            if (!systemData.Aircons.TryGetValue("ac" + AC_Number, out ac) || ac == null || ac.Info == null)
            {
                _hasFeedback = false;
                _health.SetState(PackageHealth.Failed);
                LogDebug("Feedback: ac" + AC_Number + " was not present in getSystemData");
                return;
            }

            MyAirZone zone = null;
            // The zone lookup happens only in the zone role; in the AC role, zone stays null.
            if (AsZoneController && ac.Zones != null)
                ac.Zones.TryGetValue(GetZoneKey(), out zone);

            lock (_stateLock)
            {
                _lastAc = ac;
                _lastZone = zone;

                // AC values are normalised, and the setpoint is rounded and then clamped, so 23.6
                // becomes 24 and 35 becomes 32.
                ACState = Normalize(ac.Info.State);
                ACMode  = Normalize(ac.Info.Mode);
                ACFanSpeed = Normalize(ac.Info.Fan);
                ACTemp  = ClampTemperature((int)Math.Round(ac.Info.SetTemp));

                // The AC role presents the AC as the zone: open when on, the setpoint taken from
                // the AC, no airflow, and treated as a temperature type.
                if (!AsZoneController)
                {
                    // AC-only drivers must not wake up or inherit a Z30.
                    roomName = ac.Info.Name ?? ("AC " + AC_Number);
                    ZoneState = ACState == "on" ? "open" : "close";
                    ZoneTemp = ACTemp;
                    FlowValue = 0;
                    _zoneType = 1;
                    _isMyZone = false;
                    EnableFlowControl = true;
                    EnableMyZoneProtect = false;
                }
                else
                {
                    // A missing zone returns before the UI refresh, leaving the AC fields and
                    // _lastAc updated and _lastZone null. Later zone commands then report that
                    // feedback is not available.
                    if (zone == null)
                    {
                        _hasFeedback = false;
                        _health.SetState(PackageHealth.Failed);
                        LogDebug("Feedback: " + GetZoneKey() + " was not present in ac" + AC_Number);
                        return;
                    }

                    ZoneState = Normalize(zone.State);
                    ZoneTemp  = ClampTemperature((int)Math.Round(zone.SetTemp));
                    FlowValue = NormalizeAirflow(zone.Value);
                    _zoneType = zone.Type;
                    // This driver is the MyZone when the AC's reported MyZone number equals the
                    // parsed zone number, for example MyZone 3 with Zone_Number "3".
                    _isMyZone = ac.Info.MyZone == ParseZoneNumber();

                    roomName = (ac.Info.Name ?? ("AC " + AC_Number)) + " " + (zone.Name ?? GetZoneKey());
                    if (_isMyZone)
                        roomName += " {MyZone}";

                    // Keep the old Crestron driver properties stable for existing activities.
                    // MyZone itself never exposes flow/power controls.
                    EnableFlowControl = (_zoneType == 0 && !_isMyZone);
                    EnableMyZoneProtect = !_isMyZone;
                }

                // The UI refresh and events run before _hasFeedback is set. On the first pass
                // after a connect, the events therefore only record a baseline, and the LIVE
                // message can be shown.
                UpdateUiFromFeedback(ac, zone);
                RaiseFeedbackEventsIfChanged(ac, zone);
                _hasFeedback = true;
                _health.SetState(_connected ? PackageHealth.Ready : PackageHealth.Offline);
            }
        }

        /// <summary>
        /// Redraws every app property from the cached state and commits once. Controls are enabled
        /// only while the driver is connected, licensed and not disposed.
        /// </summary>
        private void UpdateUiFromFeedback(MyAirAircon ac, MyAirZone zone)
        {
            bool connected = _connected && _permissionApplied && !_disposed;
            bool isAcDriver = !AsZoneController;
            bool isAirflowZone = AsZoneController && zone != null && zone.Type == 0;
            bool isTemperatureZone = AsZoneController && zone != null && zone.Type > 0;

            bool sourceOpen = AsZoneController
                ? ZoneState == "open"
                : ACState == "on";

            // The measured temperature falls back to the setpoint unless this is a temperature
            // zone with a positive reading. For example, a setpoint of 22 and a reading of 24.4
            // show 24 against 22.
            int requestedTemp = (AsZoneController && zone != null) ? ZoneTemp : ACTemp;
            int measuredTemp = requestedTemp;

            if (isTemperatureZone && zone.MeasuredTemp > 0)
                measuredTemp = (int)Math.Round(zone.MeasuredTemp);

            iSetpoints[0] = requestedTemp;
            iSetpoints[1] = measuredTemp;

            string mode = Normalize(ac.Info.Mode);
            string modeLabel = GetModeLabel(mode);
            string powerLabel = sourceOpen
                ? (AsZoneController ? "OPEN" : "ON")
                : (AsZoneController ? "CLOSED" : "OFF");

            SetString("thermostatName", roomName);
            SetInt("currentTemperature", measuredTemp);
            SetInt("setpointHeat", requestedTemp);
            SetInt("setpointCool", requestedTemp);
            SetInt("setpointAuto", requestedTemp);

            // Visibility rules:
            // - AC demand driver: global mode, AC fan and temperature controls.
            // - Temperature zone: target temperature only.
            // - Airflow zone: fixed Low/Medium/High airflow choices.
            bool showModeAndFan = isAcDriver;
            bool showTemperature = isAcDriver || isTemperatureZone;

            SetBool("ThermostatVisible", showTemperature);
            SetBool("ThermostatEnabled", connected && showTemperature);

            SetBool("ModeControlsVisible", showModeAndFan);
            SetBool("ModeControlsEnabled", connected && showModeAndFan);

            // && binds tighter than ||, so fan controls show for the AC driver or for a non-MyZone
            // airflow zone.
            bool showFanControls = showModeAndFan || isAirflowZone && !_isMyZone;
            SetBool("FanControlsVisible", showFanControls);
            SetBool("FanControlsEnabled", connected && showFanControls);

            // MyZone and already-on/already-off states are visibly disabled in the app.
            SetBool("PowerOnEnabled", connected && !_isMyZone && !sourceOpen);
            SetBool("PowerOffEnabled", connected && !_isMyZone && sourceOpen);

            // Heat or cool highlights its own flag. Any other mode, including vent, dry or
            // unknown, highlights auto.
            bool heatSelected = mode == "heat";
            bool coolSelected = mode == "cool";

            SetBool("heatModeEnabled", heatSelected);
            SetBool("coolModeEnabled", coolSelected);
            SetBool("autoModeEnabled", !heatSelected && !coolSelected);

            if (heatSelected)
                SetString("modeIcon", "icFireOn");
            else if (coolSelected)
                SetString("modeIcon", "icCoolingRegular");
            else if (mode == "vent")
                SetString("modeIcon", "icFanOn");
            else
                SetString("modeIcon", "icClimateRegular");

            // Label priority runs in this order: closed or off first, then the airflow percentage,
            // then MYZONE, then ROOM for temperature zones, and finally the mode label for the AC
            // driver.
            if (!sourceOpen)
                SetString("currentTemperatureLabel", AsZoneController ? "ZONE CLOSED" : "AC OFF");
            else if (isAirflowZone)
                SetString("currentTemperatureLabel", "AIRFLOW " + FlowValue.ToString() + "%");
            else if (_isMyZone)
                SetString("currentTemperatureLabel", "MYZONE");
            else if (AsZoneController)
                SetString("currentTemperatureLabel", "ROOM");
            else
                SetString("currentTemperatureLabel", modeLabel);

            // The status text branches on the same roles: AC driver, MyZone, airflow zone, and
            // otherwise temperature zone.
            if (isAcDriver)
            {
                string fan = string.IsNullOrEmpty(ACFanSpeed) ? "UNKNOWN" : ACFanSpeed.ToUpperInvariant();
                SetString("tileStatus", powerLabel + " • " + modeLabel + " • " + ACTemp.ToString() + "C");
                SetString("controlStatus", "MAIN AC " + AC_Number + " • " + powerLabel + " • " + modeLabel + " • FAN " + fan);
                SetString("controlHint", "Mode and fan are global for every zone connected to AC" + AC_Number + ".");
            }
            else if (_isMyZone)
            {
                string text = measuredTemp.ToString() + "C → " + requestedTemp.ToString() + "C";
                SetString("tileStatus", "MYZONE • " + text + " • " + modeLabel);
                SetString("controlStatus", "MYZONE • " + powerLabel + " (LOCKED) • " + text);
                SetString("controlHint", "Temperature is editable. Power Off and airflow are locked. " + modeLabel + " is inherited from Main AC" + AC_Number + ".");
            }
            else if (isAirflowZone)
            {
                SetString("tileStatus", powerLabel + " • AIR " + FlowValue.ToString() + "% • " + modeLabel);
                SetString("controlStatus", "AIRFLOW ZONE • " + powerLabel + " • " + FlowValue.ToString() + "%");
                SetString("controlHint", "Use Low / Medium / High for 30 / 65 / 100% airflow. " + modeLabel + " is inherited from Main AC" + AC_Number + ".");
            }
            else
            {
                string text = measuredTemp.ToString() + "C → " + requestedTemp.ToString() + "C";
                SetString("tileStatus", powerLabel + " • " + text + " • " + modeLabel);
                SetString("controlStatus", "TEMPERATURE ZONE • " + powerLabel + " • " + text);
                SetString("controlHint", "This room has its own setpoint. " + modeLabel + " is inherited from Main AC" + AC_Number + ".");
            }

            // Shown only before the first complete feedback pass and when nothing is pending;
            // later passes leave the last command message in place.
            if (!_hasFeedback && _pendingUiCommand == PendingUiCommandKind.None)
                SetString("commandFeedback", "LIVE • Feedback synchronized");

            // Runs after the cached values are refreshed, so the pending command is compared
            // against the new feedback.
            UpdatePendingUiCommandFromFeedback();

            SetBool("ButtonEnabled", connected);

            Commit();
        }

        /// <summary>
        /// Known modes map to fixed labels. Any other non-empty mode is shown upper-cased as given,
        /// and an empty mode as UNKNOWN.
        /// </summary>
        private static string GetModeLabel(string mode)
        {
            switch (Normalize(mode))
            {
                case "cool":
                    return "COOL";
                case "heat":
                    return "HEAT";
                case "vent":
                    return "VENT";
                case "dry":
                    return "DRY";
                case "myauto":
                    return "MYAUTO";
                default:
                    return string.IsNullOrEmpty(mode) ? "UNKNOWN" : mode.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Replaces any earlier pending command, so only the latest is tracked. The expected text
        /// is normalised to match the normalised state fields, and the time stamp starts the 4.5
        /// second wait.
        /// </summary>
        private void MarkPendingUiCommand(
            PendingUiCommandKind kind,
            string label,
            string expectedText,
            int expectedNumber)
        {
            lock (_stateLock)
            {
                _pendingUiCommand = kind;
                _pendingUiLabel = label ?? string.Empty;
                _pendingUiExpected = Normalize(expectedText);
                _pendingUiExpectedNumber = expectedNumber;
                _pendingUiSinceUtc = DateTime.UtcNow;

                SetString("commandFeedback", "SENDING • " + _pendingUiLabel);
                Commit();
            }
        }

        /// <summary>
        /// Sets a one-off message without touching the pending command record.
        /// </summary>
        private void MarkUiMessage(string message)
        {
            lock (_stateLock)
            {
                SetString("commandFeedback", message ?? string.Empty);
                Commit();
            }
        }

        /// <summary>
        /// Called on each UI redraw; each kind compares one cached value. On a match the message
        /// becomes CONFIRMED and the record resets. Otherwise, after 4500 ms the message becomes
        /// WAITING while the command stays pending, so later matching feedback can still confirm
        /// it.
        /// </summary>
        private void UpdatePendingUiCommandFromFeedback()
        {
            if (_pendingUiCommand == PendingUiCommandKind.None)
                return;

            bool confirmed = false;

            switch (_pendingUiCommand)
            {
                case PendingUiCommandKind.AcPower:
                    confirmed = ACState == _pendingUiExpected;
                    break;
                case PendingUiCommandKind.ZonePower:
                    confirmed = ZoneState == _pendingUiExpected;
                    break;
                case PendingUiCommandKind.AcMode:
                    confirmed = ACMode == _pendingUiExpected;
                    break;
                case PendingUiCommandKind.AcFan:
                    confirmed = ACFanSpeed == _pendingUiExpected;
                    break;
                case PendingUiCommandKind.ZoneAirflow:
                    confirmed = FlowValue == _pendingUiExpectedNumber;
                    break;
                // ACTemp and ZoneTemp are set before the send, so the targets compare with what the
                // unit last reported.
                case PendingUiCommandKind.AcTemperature:
                    confirmed = _lastAc != null && ClampTemperature((int)Math.Round(_lastAc.Info.SetTemp)) == _pendingUiExpectedNumber;
                    break;
                case PendingUiCommandKind.ZoneTemperature:
                    confirmed = _lastZone != null && ClampTemperature((int)Math.Round(_lastZone.SetTemp)) == _pendingUiExpectedNumber;
                    break;
            }

            if (confirmed)
            {
                SetString("commandFeedback", "CONFIRMED • " + _pendingUiLabel);
                _pendingUiCommand = PendingUiCommandKind.None;
                _pendingUiExpected = string.Empty;
                _pendingUiExpectedNumber = 0;
                _pendingUiSinceUtc = DateTime.MinValue;
                return;
            }

            // If a device is genuinely offline, keep the command as pending rather than
            // falsely reporting success. The UI can surface this as WAITING.
            if (_pendingUiSinceUtc != DateTime.MinValue &&
                (DateTime.UtcNow - _pendingUiSinceUtc).TotalMilliseconds >= 4500)
            {
                SetString("commandFeedback", "WAITING FOR MYAIR • " + _pendingUiLabel);
            }
        }

        /// <summary>
        /// Power is the zone state in the zone role and the AC state otherwise. Events fire only
        /// when earlier feedback exists and the value differs, ignoring case. The last values are
        /// always stored, so the first pass after a connect is a silent baseline.
        /// </summary>
        private void RaiseFeedbackEventsIfChanged(MyAirAircon ac, MyAirZone zone)
        {
            string power = AsZoneController ? ZoneState : ACState;
            string fanBand = GetFeedbackFanBand(ac, zone);

            if (_hasFeedback)
            {
                if (!string.Equals(_lastFeedbackPower, power, StringComparison.OrdinalIgnoreCase))
                {
                    if (power == "on" || power == "open")
                        RaiseOpenEvent(true);
                    else if (power == "off" || power == "close")
                        RaiseCloseEvent(false);
                }

                // An empty band (fan auto, unknown, or a temperature zone) raises nothing but is
                // stored. The next real band therefore counts as a change.
                if (!string.IsNullOrEmpty(fanBand) &&
                    !string.Equals(_lastFeedbackFanBand, fanBand, StringComparison.OrdinalIgnoreCase))
                {
                    RaiseFanLowEvent(fanBand == "low");
                    RaiseFanMedEvent(fanBand == "medium");
                    RaiseFanHighEvent(fanBand == "high");
                }
            }

            _lastFeedbackPower = power;
            _lastFeedbackFanBand = fanBand;
        }

        /// <summary>
        /// Zone airflow bands are: up to 40 low, up to 80 medium, above that high; for example, 30
        /// is low, 65 medium and 85 high. AC fan speeds other than low, medium or high give null.
        /// </summary>
        private string GetFeedbackFanBand(MyAirAircon ac, MyAirZone zone)
        {
            if (!AsZoneController)
            {
                string fan = Normalize(ac.Info.Fan);
                return fan == "low" || fan == "medium" || fan == "high" ? fan : null;
            }

            if (zone == null || zone.Type != 0)
                return null;

            int flow = NormalizeAirflow(zone.Value);
            if (flow <= 40)
                return "low";
            if (flow <= 80)
                return "medium";
            return "high";
        }

        /// <summary>
        /// Redraws the UI from the last snapshot, which is read under the lock. Does nothing before
        /// the first AC feedback.
        /// </summary>
        internal void CheckHVACStates()
        {
            MyAirAircon ac;
            MyAirZone zone;

            lock (_stateLock)
            {
                ac   = _lastAc;
                zone = _lastZone;
            }

            if (ac != null)
                UpdateUiFromFeedback(ac, zone);
        }

        /// <summary>
        /// Buttons are enabled only while the requested state is true, license permission is
        /// applied and the driver is not disposed.
        /// </summary>
        internal void UpdateButtonEnable(bool state)
        {
            SetBool("ButtonEnabled", state && _permissionApplied && !_disposed);
            Commit();
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Unparsable or out-of-range numbers clamp to 1 through 10, formatted as two digits: "3"
        /// gives "z03", "15" gives "z10" and "x" gives "z01".
        /// </summary>
        internal string GetZoneKey()
        {
            int z = ParseZoneNumber();
            if (z < 1)
                z = 1;
            else if (z > 10)
                z = 10;

            return "z" + z.ToString("00");
        }

        /// <summary>
        /// Returns 0 for text that is not an integer; GetZoneKey then raises it to 1.
        /// </summary>
        private int ParseZoneNumber()
        {
            int z;
            return int.TryParse(Zone_Number, out z) ? z : 0;
        }

        /// <summary>
        /// Null or empty becomes empty; otherwise the value is trimmed and lower-cased invariantly,
        /// so " ON " becomes "on".
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }

        private static int ClampTemperature(int value)
        {
            if (value < MinTemp)
                return MinTemp;
            if (value > MaxTemp)
                return MaxTemp;
            return value;
        }

        /// <summary>
        /// Clamps to 5 through 100 and rounds to the nearest 5: 63 gives 65, 62 gives 60 and 2
        /// gives 5. An int divided by 5.0 never ends in .5, so rounding ties never arise.
        /// </summary>
        private static int NormalizeAirflow(int value)
        {
            if (value < 5)
                value = 5;
            if (value > 100)
                value = 100;

            return (int)(Math.Round(value / 5.0) * 5);
        }

        /// <summary>
        /// Each setter only changes the property value; callers must Commit to publish it.
        /// </summary>
        private void SetBool(string key, bool value)
        {
            ((PropertyValue<bool>)_properties[key]).Value = value;
        }

        private void SetInt(string key, int value)
        {
            ((PropertyValue<int>)_properties[key]).Value = value;
        }

        private void SetString(string key, string value)
        {
            ((PropertyValue<string>)_properties[key]).Value = value ?? string.Empty;
        }

        /// <summary>
        /// Writes to the processor console with a fixed prefix, whatever EnableLogging is set to.
        /// </summary>
        public static void LogDebug(string message)
        {
            CrestronConsole.PrintLine("GalteNex - " + message);
        }
        #endregion
    }
}
