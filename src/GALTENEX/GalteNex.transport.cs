/*
 * Connects a driver protocol and transport to a process-wide registry keyed by site IP, so several
 * device instances aimed at one MyAir site share a single session. The protocol takes user
 * attributes and lifecycle calls and forwards them to the transport. The transport registers with
 * MyAirSiteHub, turns AC and zone changes into JSON patches, and receives snapshots and connection
 * changes back. An epoch counter, raised whenever a registration is dropped, lets the transport
 * discard sends and callbacks tied to an older registration. Snapshots are reduced to a signature
 * so the device is only updated when fields it shows change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Interfaces;

namespace GALTENEX
{
    /// <summary>
    /// Serial RX/protocol attached to the device-owned shared GalteNex transport.
    /// </summary>
    internal sealed class Device_Name_Protocol : ABaseDriverProtocol, IDisposable
    {
        /// <summary>
        /// Taken from the transport so both objects act on the same device instance.
        /// </summary>
        private readonly Device_Name Device;
        /// <summary>
        /// True between Start and Stop; it decides whether an IP change rebinds and whether Poll
        /// sends anything.
        /// </summary>
        private bool _running;

        internal Device_Name_Protocol(Device_Name_Transport transport, byte id)
            : base(transport, id)
        {
            Transport = transport;
            Device = transport.Device;
        }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            // Blank values are ignored, so none of these settings can be cleared through this
            // method.
            if (string.IsNullOrWhiteSpace(attributeValue)) return;
            bool ipChanged = false;
            switch (attributeId)
            {
                case "DeviceIP":
                    // An unchanged IP, ignoring case, leaves the registration alone.
                    if (string.Equals(Device.IP_Address, attributeValue, StringComparison.OrdinalIgnoreCase))
                        break;
                    Device.IP_Address = attributeValue.Trim();
                    // Only a running protocol rebinds; before Start the new IP is just stored and
                    // picked up when the transport registers.
                    ipChanged = _running;
                    break;
                case "DeviceACNumber":
                    Device.AC_Number = attributeValue.Trim();
                    break;
                case "DeviceZoneNumber":
                    Device.Zone_Number = attributeValue.Trim();
                    // Zone "0" means the device controls the AC only. Any other value, e.g. "3",
                    // makes the transport add that zone to its change signature.
                    Device.AsZoneController = Device.Zone_Number != "0";
                    break;
            }
            // Runs after the switch so Device.IP_Address already holds the new value when the
            // transport's Start reads it.
            if (ipChanged) ((Device_Name_Transport)Transport).Rebind();
        }

        protected override void ConnectionChangedEvent(bool connection)
        {
            Device.SetConnectionState(connection);
        }

        /// <summary>
        /// Left empty: status arrives through the transport's OnSiteSnapshot, not through framed
        /// receive data.
        /// </summary>
        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }

        internal void Start()
        {
            // Repeated calls do nothing until Stop. The first one starts the transport and asks
            // for status at once instead of waiting for a poll.
            if (_running) return;
            _running = true;
            EnableAutoPolling = false;
            PollingInterval = 10000;
            Device.UpdateButtonEnable(false);
            ((Device_Name_Transport)Transport).Start();
            ((Device_Name_Transport)Transport).RequestStatus();
        }

        internal void Stop()
        {
            // Repeated calls do nothing until Start; the transport is stopped before buttons are
            // turned off.
            if (!_running) return;
            _running = false;
            EnableAutoPolling = false;
            ((Device_Name_Transport)Transport).Stop();
            Device.UpdateButtonEnable(false);
        }

        protected override void Poll()
        {
            // Polls only while running; the request goes to the shared session for the configured
            // site.
            if (_running) ((Device_Name_Transport)Transport).RequestStatus();
        }
    }

    /// <summary>
    /// One logical GALTENEX transport. Network operation is delegated to the singleton
    /// requester registered for the configured MyAir site IP address.
    /// </summary>
    internal sealed class Device_Name_Transport : ATransportDriver
    {
        internal readonly Device_Name Device;
        /// <summary>
        /// Guards _started, _epoch, _registeredIp and _lastRouteSignature, and is held while any
        /// dispatched operation runs.
        /// </summary>
        private readonly object _sync = new object();
        private bool _started;
        /// <summary>
        /// Raised by Stop and by a change of IP. Sends and callbacks carry the epoch they were
        /// issued with and are discarded once it no longer matches. For example, a snapshot tagged
        /// 3 that arrives after Stop raised the epoch to 4 is ignored.
        /// </summary>
        private long _epoch;
        /// <summary>
        /// The IP passed to MyAirSiteHub.Register, or null while stopped.
        /// </summary>
        private string _registeredIp;
        /// <summary>
        /// Signature of the last snapshot passed to the device; cleared on Stop and on disconnect
        /// so the next snapshot is always applied.
        /// </summary>
        private string _lastRouteSignature;

        internal Device_Name_Transport(Device_Name device)
        {
            Device = device;
            IsEthernetTransport = true;
            IsConnected = false;
        }

        public override void Start()
        {
            // Returns quietly unless the device allows operational start and has an IP other than
            // blank or "0", the same values the hub rejects as site keys.
            if (!Device.OperationalStartAllowed) return;
            string ip = Device.IP_Address;
            if (string.IsNullOrWhiteSpace(ip) || ip == "0") return;
            lock (_sync)
            {
                // Already registered for this IP: nothing to do. Registered for another IP: raise
                // the epoch and leave the old site before joining the new one, so its late
                // callbacks are rejected. Hub calls here are made while holding _sync.
                if (_started &&
                    string.Equals(_registeredIp, ip, StringComparison.OrdinalIgnoreCase)) return;
                if (_started && !string.IsNullOrEmpty(_registeredIp))
                {
                    _epoch++;
                    MyAirSiteHub.Unregister(_registeredIp, this);
                }
                _registeredIp = ip;
                _started = true;
                MyAirSiteHub.Register(ip, this);
            }
        }

        public override void Stop()
        {
            string ip = null;
            lock (_sync)
            {
                if (!_started) return;
                ip = _registeredIp;
                // Raising the epoch voids every send or callback still tied to the old
                // registration; the device is told of the disconnect after the lock is released.
                _epoch++;
                _registeredIp = null;
                _started = false;
                _lastRouteSignature = null;
                IsConnected = false;
                if (!string.IsNullOrEmpty(ip)) MyAirSiteHub.Unregister(ip, this);
            }
            Device.SetConnectionState(false);
        }

        internal void Rebind()
        {
            // If Start declines to register, e.g. for IP "0", RequestStatus finds _started false
            // and sends nothing.
            Stop();
            Start();
            RequestStatus();
        }

        internal bool IsStopped
        {
            // True only when both fields show no registration.
            get { lock (_sync) return !_started && _registeredIp == null; }
        }

        internal long CurrentEpoch
        {
            // Reads without taking _sync; Interlocked.Read keeps the 64-bit read whole.
            get { return Interlocked.Read(ref _epoch); }
        }

        internal long Epoch
        {
            get { lock (_sync) return _epoch; }
        }

        /// <summary>
        /// Runs the operation through Device.TryDispatchOperational, and then only under _sync
        /// while started with a matching epoch. The result is true only if all that happened before
        /// TryDispatchOperational returned.
        /// </summary>
        internal bool TryDispatch(long epoch, Action operation)
        {
            bool sent = false;
            Device.TryDispatchOperational(delegate
            {
                lock (_sync)
                {
                    if (!_started || epoch != _epoch) return;
                    operation();
                    sent = true;
                }
            });
            return sent;
        }

        internal void RequestStatus()
        {
            // The epoch is captured now and _registeredIp is read inside the lock, so the poll
            // goes to the site of that same registration or nowhere.
            TryDispatch(Epoch, delegate { MyAirSiteHub.RequestPoll(_registeredIp); });
        }

        internal void SetAcState(string state)
        {
            SendAcInfoPatch("state", state);
        }

        internal void SetAcMode(string mode)
        {
            SendAcInfoPatch("mode", mode);
        }

        internal void SetAcFan(string fan)
        {
            SendAcInfoPatch("fan", fan);
        }

        internal void SetAcTemperature(int temperature)
        {
            SendAcInfoPatch("setTemp", temperature);
        }

        /// <summary>
        /// Example with AC_Number "1": SetZoneState("z02", "open", true, false) sends
        /// {"ac1":{"zones":{"z02":{"state":"open"}},"info":{"state":"on"}}}. If both force flags
        /// are set, forceAcOn wins.
        /// </summary>
        internal void SetZoneState(string zoneKey, string state, bool forceAcOn, bool forceAcOff)
        {
            Dictionary<string, object> zone = new Dictionary<string, object>
            {
                {zoneKey, new Dictionary<string, object>{{"state", state}}}
            };
            Dictionary<string, object> acPayload = new Dictionary<string, object>{{"zones", zone}};
            if (forceAcOn) acPayload["info"] = new Dictionary<string, object>{{"state", "on"}};
            else if (forceAcOff) acPayload["info"] = new Dictionary<string, object>{{"state", "off"}};
            SendAcPayload(acPayload);
        }

        internal void SetZoneTemperature(string zoneKey, int temperature)
        {
            SendZonePatch(zoneKey, "setTemp", temperature);
        }

        internal void SetZoneAirflow(string zoneKey, int value)
        {
            SendZonePatch(zoneKey, "value", value);
        }

        /// <summary>
        /// E.g. ("mode", "cool") becomes {"info":{"mode":"cool"}}; integer values such as setTemp
        /// serialize as JSON numbers.
        /// </summary>
        private void SendAcInfoPatch(string property, object value)
        {
            Dictionary<string, object> info = new Dictionary<string, object>{{property, value}};
            Dictionary<string, object> acPayload = new Dictionary<string, object>{{"info", info}};
            SendAcPayload(acPayload);
        }

        private void SendZonePatch(string zoneKey, string property, object value)
        {
            Dictionary<string, object> update = new Dictionary<string, object>{{property, value}};
            Dictionary<string, object> zone = new Dictionary<string, object>{{zoneKey, update}};
            Dictionary<string, object> zonePayload = new Dictionary<string, object>{{"zones", zone}};
            SendAcPayload(zonePayload);
        }

        private void SendAcPayload(Dictionary<string, object> acPayload)
        {
            // Wraps the patch under "ac" + AC_Number, the same key BuildRouteSignature reads back.
            Dictionary<string, object> aircon = new Dictionary<string, object>{{"ac" + Device.AC_Number, acPayload}};
            string json = JsonConvert.SerializeObject(aircon, Newtonsoft.Json.Formatting.None);
            // JSON is built before dispatch. The epoch handed to the hub is _epoch read under the
            // lock, the value TryDispatch just checked.
            TryDispatch(Epoch, delegate { MyAirSiteHub.SendCommand(_registeredIp, json, this, _epoch); });
        }

        private void EnsureStarted()
        {
            if (!_started) Start();
        }

        /// <summary>
        /// Only "getSystemData" and "setAircon" are acted on. For "setAircon", parameters[0] from
        /// "1" to "7" picks which current Device value to send; other ids, no parameters and other
        /// messages do nothing. Values come from Device properties, not from parameters.
        /// </summary>
        public override void SendMethod(string message, object[] parameters)
        {
            if (message == "getSystemData")
            {
                RequestStatus();
                return;
            }
            if (message != "setAircon" || parameters == null || parameters.Length == 0) return;

            string methodId = Convert.ToString(parameters[0]);
            string zoneKey = Device.GetZoneKey();
            switch (methodId)
            {
                case "1": SetAcState(Device.ACState); break;
                case "2": SetAcFan(Device.ACFanSpeed); break;
                case "3": SetAcMode(Device.ACMode); break;
                case "4": SetAcTemperature(Device.ACTemp); break;
                case "5": SetZoneState(zoneKey, Device.ZoneState, false, false); break;
                case "6": SetZoneTemperature(zoneKey, Device.ZoneTemp); break;
                case "7": SetZoneAirflow(zoneKey, Device.FlowValue); break;
            }
        }

        internal void OnSiteSnapshot(MyAirSystemData data, long epoch)
        {
            // Discards a snapshot whose epoch belongs to an earlier registration or that arrives
            // after Stop.
            TryDispatch(epoch, delegate { ApplySiteSnapshot(data); });
        }

        private void ApplySiteSnapshot(MyAirSystemData data)
        {
            // Every accepted snapshot marks the connection up, even one whose content is
            // unchanged.
            IsConnected = true;
            Device.SetConnectionState(true);
            string routeSignature = BuildRouteSignature(data);
            // Already under _sync through TryDispatch; this lock re-enters it.
            lock (_sync)
            {
                // Same signature as the last applied snapshot: the device is not updated.
                if (IsConnected &&
                    string.Equals(_lastRouteSignature, routeSignature, StringComparison.Ordinal))
                    return;
                _lastRouteSignature = routeSignature;
            }
            Device.ApplySystemData(data);
        }

        /// <summary>
        /// Reduces a snapshot to a pipe-separated string of the fields this device shows, so
        /// unrelated changes don't re-apply data. Null data or no aircons gives an empty string,
        /// and a missing AC gives e.g. "missing:ac1". Error code and constant count are left out,
        /// so a change only there is ignored.
        /// </summary>
        private string BuildRouteSignature(MyAirSystemData data)
        {
            if (data == null || data.Aircons == null) return string.Empty;
            MyAirAircon aircon;
            if (!data.Aircons.TryGetValue("ac" + Device.AC_Number, out aircon) ||
                aircon == null || aircon.Info == null)
                return "missing:ac" + Device.AC_Number;

            StringBuilder signature = new StringBuilder(256);
            MyAirAirconInfo info = aircon.Info;
            AppendSignatureValue(signature, info.Name);
            AppendSignatureValue(signature, info.State);
            AppendSignatureValue(signature, info.Mode);
            AppendSignatureValue(signature, info.Fan);
            AppendSignatureValue(signature, info.SetTemp);
            AppendSignatureValue(signature, info.MyZone);
            AppendSignatureValue(signature, info.NoOfZones);
            AppendSignatureValue(signature, info.Constant1);
            AppendSignatureValue(signature, info.Constant2);
            AppendSignatureValue(signature, info.Constant3);

            // AC-only devices stop here; zone controllers also add their own zone and the states
            // of sibling zones.
            if (!Device.AsZoneController) return signature.ToString();

            MyAirZone zone = null;
            string zoneKey = Device.GetZoneKey();
            if (aircon.Zones != null) aircon.Zones.TryGetValue(zoneKey, out zone);
            if (zone == null) signature.Append("|missing:").Append(zoneKey);
            else
            {
                AppendSignatureValue(signature, zone.Name);
                AppendSignatureValue(signature, zone.Number);
                AppendSignatureValue(signature, zone.State);
                AppendSignatureValue(signature, zone.SetTemp);
                AppendSignatureValue(signature, zone.MeasuredTemp);
                AppendSignatureValue(signature, zone.Type);
                AppendSignatureValue(signature, zone.Value);
            }
            if (aircon.Zones != null)
            {
                // Keys "z01" to "z10" come from ToString("00"). Only their states are added, so
                // another zone switching on or off re-applies data, while zones numbered above 10
                // never count.
                for (int z = 1; z <= 10; z++)
                {
                    string key = "z" + z.ToString("00");
                    MyAirZone siblingZone;
                    if (aircon.Zones.TryGetValue(key, out siblingZone) && siblingZone != null)
                    {
                        signature.Append('|').Append(key).Append('=').Append(siblingZone.State ?? string.Empty);
                    }
                }
            }
            return signature.ToString();
        }

        /// <summary>
        /// The separator is written even for null, keeping positions aligned: a null name followed
        /// by state "on" gives "||on". Formattable values use the invariant culture, so 24.5 stays
        /// "24.5" under any locale.
        /// </summary>
        private static void AppendSignatureValue(StringBuilder builder, object value)
        {
            builder.Append('|');
            if (value == null) return;
            IFormattable formattable = value as IFormattable;
            if (formattable != null) builder.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
            else builder.Append(value.ToString());
        }

        internal void OnSiteConnectionChanged(bool connected, long epoch)
        {
            TryDispatch(epoch, delegate
            {
                // A disconnect clears the signature so the first snapshot after reconnecting is
                // applied in full.
                if (!connected) _lastRouteSignature = null;
                IsConnected = connected;
                Device.SetConnectionState(connected);
            });
        }
    }

    /// <summary>
    /// JSON shapes for a MyAir system snapshot; JsonProperty attributes map the lower-camel names
    /// for Newtonsoft.Json. Only Aircons is read in this file.
    /// </summary>
    internal sealed class MyAirSystemData
    {
        [JsonProperty("aircons")]
        public Dictionary<string, MyAirAircon> Aircons { get; set; }
        [JsonProperty("system")]
        public MyAirSystemInfo System { get; set; }
    }

    internal sealed class MyAirSystemInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("needsUpdate")]
        public bool NeedsUpdate { get; set; }
        [JsonProperty("noOfAircons")]
        public int NoOfAircons { get; set; }
        [JsonProperty("rid")]
        public string Rid { get; set; }
    }

    /// <summary>
    /// BuildRouteSignature looks up aircons by "ac" + number and zones by keys such as "z01".
    /// </summary>
    internal sealed class MyAirAircon
    {
        [JsonProperty("info")]
        public MyAirAirconInfo Info { get; set; }
        [JsonProperty("zones")]
        public Dictionary<string, MyAirZone> Zones { get; set; }
    }

    internal sealed class MyAirAirconInfo
    {
        [JsonProperty("airconErrorCode")]
        public string ErrorCode { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("noOfZones")]
        public int NoOfZones { get; set; }
        [JsonProperty("setTemp")]
        public double SetTemp { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("fan")]
        public string Fan { get; set; }
        [JsonProperty("mode")]
        public string Mode { get; set; }
        [JsonProperty("myZone")]
        public int MyZone { get; set; }
        [JsonProperty("constant1")]
        public int Constant1 { get; set; }
        [JsonProperty("constant2")]
        public int Constant2 { get; set; }
        [JsonProperty("constant3")]
        public int Constant3 { get; set; }
        [JsonProperty("noOfConstants")]
        public int NoOfConstants { get; set; }
    }

    internal sealed class MyAirZone
    {
        [JsonProperty("error")]
        public int Error { get; set; }
        [JsonProperty("measuredTemp")]
        public double MeasuredTemp { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("number")]
        public int Number { get; set; }
        [JsonProperty("setTemp")]
        public double SetTemp { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("type")]
        public int Type { get; set; }
        [JsonProperty("value")]
        public int Value { get; set; }
    }

    /// <summary>
    /// Process-wide registry of MyAir site sessions, keyed by site IP address.
    /// </summary>
    internal static class MyAirSiteHub
    {
        /// <summary>
        /// Guards the dictionary, and a registration, so that a session being removed takes no new
        /// subscriber. Other session calls are made outside it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by trimmed IP, compared without regard to case; one session per site, shared by
        /// every transport registered for it.
        /// </summary>
        private static readonly Dictionary<string, MyAirSiteSession> Sessions =
            new Dictionary<string, MyAirSiteSession>(StringComparer.OrdinalIgnoreCase);

        internal static void Register(string ipAddress, Device_Name_Transport subscriber)
        {
            string key = NormalizeSiteKey(ipAddress);
            if (key == null || subscriber == null) return;
            MyAirSiteSession session;
            lock (Sync)
            {
                // The first subscriber for a site creates its session. Adding the subscriber under
                // Sync keeps Unregister's empty check from removing a session that just gained
                // one.
                if (!Sessions.TryGetValue(key, out session))
                {
                    session = new MyAirSiteSession(key);
                    Sessions[key] = session;
                }
                session.Register(subscriber);
            }
        }

        internal static void Unregister(string ipAddress, Device_Name_Transport subscriber)
        {
            string key = NormalizeSiteKey(ipAddress);
            if (key == null || subscriber == null) return;
            MyAirSiteSession session;
            lock (Sync)
            {
                if (!Sessions.TryGetValue(key, out session)) return;
            }
            // Runs outside Sync. The session is then dropped only if it is still the mapped one
            // and has no subscribers left, and it is disposed after the lock is released.
            session.Unregister(subscriber);
            bool dispose = false;
            lock (Sync)
            {
                MyAirSiteSession current;
                if (Sessions.TryGetValue(key, out current) && current == session &&
                    session.SubscriberCount == 0)
                {
                    Sessions.Remove(key);
                    dispose = true;
                }
            }
            if (dispose) session.Dispose();
        }

        internal static void RequestPoll(string ipAddress)
        {
            // With no session for this IP the poll is dropped silently; SendCommand below behaves
            // the same way.
            MyAirSiteSession session = GetSession(ipAddress);
            if (session != null) session.EnqueuePoll();
        }

        internal static void SendCommand(string ipAddress, string json, Device_Name_Transport owner, long epoch)
        {
            MyAirSiteSession session = GetSession(ipAddress);
            if (session != null) session.EnqueueCommand(json, owner, epoch);
        }

        private static MyAirSiteSession GetSession(string ipAddress)
        {
            string key = NormalizeSiteKey(ipAddress);
            if (key == null) return null;
            lock (Sync)
            {
                MyAirSiteSession session;
                Sessions.TryGetValue(key, out session);
                return session;
            }
        }

        private static string NormalizeSiteKey(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress)) return null;
            string key = ipAddress.Trim();
            // Null for null, blank or "0"; otherwise the trimmed text, so " host " and "host"
            // share a session.
            return key.Length == 0 || key == "0" ? null : key;
        }
    }
}
