// Stand-in for the Crestron host SDK (Crestron.RAD.*): the driver base classes and the host's side of
// them. The driver's settings and DriverData come from its embedded <DriverType>.json; Commit hands
// changed property values to the host; the host reaches commands, property changes and programmable
// operations through the public members at the end of AExtensionDevice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common
{
    public sealed class UserAttributeData
    {
        public string DataType { get; set; }
        public string Mask { get; set; }
        public string DefaultValue { get; set; }
        public string DefaultValueLabel { get; set; }
    }

    public sealed class UserAttribute
    {
        public string TypeName { get; set; }
        public string ParameterId { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public bool Persistent { get; set; }
        public bool RequiredForConnection { get; set; }
        public UserAttributeData Data { get; set; }
    }
}

namespace Crestron.RAD.Common.Enums
{
    /// <summary>The driver imports this namespace but uses none of its types; a namespace needs one.</summary>
    internal static class NamespaceAnchor { }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface IBasicInformation2
    {
        List<Crestron.RAD.Common.UserAttribute> RetrieveUserAttributes();
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProgrammableOperationAttribute : Attribute
    {
        public ProgrammableOperationAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ProgrammableEventAttribute : Attribute
    {
        public ProgrammableEventAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class TriggeredByAttribute : Attribute
    {
        public TriggeredByAttribute(string operation) { Operation = operation; }
        public string Operation { get; private set; }
    }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    public enum DevicePropertyType { Boolean, String, Number }

    public interface IOperationResult { }

    public interface IPropertyValue
    {
        string Key { get; }
        object ObjectValue { get; }
    }

    internal interface IChangeTracked
    {
        bool TakeChange();
    }

    public sealed class PropertyValue<T> : IPropertyValue, IChangeTracked
    {
        private T _value;
        private bool _changed = true;
        internal PropertyValue(string key) { Key = key; }
        public string Key { get; private set; }
        public object ObjectValue { get { return _value; } }
        public T Value
        {
            get { return _value; }
            set { if (!EqualityComparer<T>.Default.Equals(_value, value)) _changed = true; _value = value; }
        }
        bool IChangeTracked.TakeChange() { bool changed = _changed; _changed = false; return changed; }
    }

    public sealed class PropertyDefinition
    {
        public PropertyDefinition(string key, string name, DevicePropertyType type)
        {
            Key = key; Name = name; Type = type;
        }

        public PropertyDefinition(string key, string name, DevicePropertyType type, object minimum, object maximum, object step)
            : this(key, name, type)
        {
            Minimum = minimum; Maximum = maximum; Step = step;
        }

        public string Key { get; private set; }
        public string Name { get; private set; }
        public DevicePropertyType Type { get; private set; }
        public object Minimum { get; private set; }
        public object Maximum { get; private set; }
        public object Step { get; private set; }
    }
}

namespace Crestron.RAD.Common.Transports
{
    public abstract class ATransportDriver
    {
        public bool IsEthernetTransport { get; set; }
        public bool IsConnected { get; set; }
        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public bool EnableRxDebug { get; set; }
        public bool EnableTxDebug { get; set; }
        public virtual void Start() { }
        public virtual void Stop() { }
        public abstract void SendMethod(string message, object[] parameters);
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public sealed class ValidatedRxData
    {
        public string Data { get; set; }
    }

    public abstract class ABaseDriverProtocol : IDisposable
    {
        protected ABaseDriverProtocol(ATransportDriver transport, byte id)
        {
            Transport = transport;
            Id = id;
        }

        public ATransportDriver Transport { get; protected set; }
        public byte Id { get; private set; }
        public bool EnableAutoPolling { get; set; }
        public int PollingInterval { get; set; }
        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public JsonObject DriverData { get; private set; }

        public virtual void Initialize(JsonObject driverData) { DriverData = driverData; }
        public virtual void SetUserAttribute(string attributeId, string attributeValue) { }
        protected virtual void ConnectionChangedEvent(bool connection) { }
        protected abstract void ChooseDeconstructMethod(ValidatedRxData validatedData);
        protected virtual void Poll() { }
        public virtual void Dispose() { }
    }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public enum OperationResultCode { Success, Error }

    public sealed class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode code) : this(code, string.Empty) { }
        public OperationResult(OperationResultCode code, string message) { Code = code; Message = message; }
        public OperationResultCode Code { get; private set; }
        public string Message { get; private set; }
        public override string ToString() { return Code + (string.IsNullOrEmpty(Message) ? string.Empty : ": " + Message); }
    }

    public abstract class AExtensionDevice : IDisposable
    {
        private readonly object _propertySync = new object();
        private readonly List<IPropertyValue> _properties = new List<IPropertyValue>();
        private JsonObject _driverData;

        /// <summary>Raised on Commit with the values changed since the last Commit.</summary>
        public event Action<IPropertyValue[]> PropertiesCommitted;

        public uint DriverID { get; set; }
        public byte Id { get; set; }
        public bool Connected { get; protected set; }
        public bool EnableLogging { get; set; }
        public ATransportDriver ConnectionTransport { get; protected set; }
        public ABaseDriverProtocol DeviceProtocol { get; protected set; }
        protected bool InternalEnableLogging { get { return EnableLogging; } }
        protected Action<string> InternalCustomLogger { get { return null; } }
        protected bool InternalEnableRxDebug { get { return false; } }
        protected bool InternalEnableTxDebug { get { return false; } }

        /// <summary>The driver's embedded &lt;type name&gt;.json, as the host reads it from the package.</summary>
        public JsonObject DriverData
        {
            get
            {
                if (_driverData != null) return _driverData;
                Assembly assembly = GetType().Assembly;
                string name = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                    n.EndsWith("." + GetType().Name + ".json", StringComparison.OrdinalIgnoreCase));
                if (name == null) throw new InvalidOperationException("The driver package holds no " + GetType().Name + ".json.");
                using (Stream stream = assembly.GetManifestResourceStream(name))
                    _driverData = (JsonObject)JsonNode.Parse(stream);
                return _driverData;
            }
        }

        public virtual void Connect() { }
        public virtual void Disconnect() { }
        public virtual void Dispose() { }

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            PropertyValue<T> value = new PropertyValue<T>(definition.Key);
            lock (_propertySync) _properties.Add(value);
            return value;
        }

        protected void Commit()
        {
            List<IPropertyValue> changed = new List<IPropertyValue>();
            lock (_propertySync)
            {
                foreach (IPropertyValue value in _properties)
                    if (((IChangeTracked)value).TakeChange()) changed.Add(value);
                if (changed.Count == 0) return;
                Action<IPropertyValue[]> handler = PropertiesCommitted;
                if (handler != null) handler(changed.ToArray());
            }
        }

        /// <summary>The installer settings listed in the driver JSON's UserAttributes.</summary>
        public List<Crestron.RAD.Common.UserAttribute> RetrieveUserAttributes()
        {
            List<Crestron.RAD.Common.UserAttribute> result = new List<Crestron.RAD.Common.UserAttribute>();
            JsonArray attributes = DriverData["UserAttributes"] as JsonArray;
            if (attributes == null) return result;
            foreach (JsonNode node in attributes)
            {
                JsonNode data = node["Data"];
                result.Add(new Crestron.RAD.Common.UserAttribute
                {
                    TypeName = (string)node["TypeName"],
                    ParameterId = (string)node["ParameterId"],
                    Label = (string)node["Label"],
                    Description = (string)node["Description"],
                    Persistent = node["Persistent"] != null && (bool)node["Persistent"],
                    RequiredForConnection = node["RequiredForConnection"] != null && (bool)node["RequiredForConnection"],
                    Data = data == null ? null : new Crestron.RAD.Common.UserAttributeData
                    {
                        DataType = (string)data["DataType"],
                        Mask = (string)data["Mask"],
                        DefaultValue = (string)data["DefaultValue"],
                        DefaultValueLabel = (string)data["DefaultValueLabel"]
                    }
                });
            }
            return result;
        }

        protected abstract IOperationResult DoCommand(string command, string[] parameters);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        // The host's side: what the processor calls on a loaded extension driver.
        public IOperationResult HostCommand(string command, params string[] parameters) { return DoCommand(command, parameters); }
        public IOperationResult HostSetProperty<T>(string propertyKey, T value) { return SetDriverPropertyValue(propertyKey, value); }

        /// <summary>Labels of the methods marked ProgrammableOperation, public or not.</summary>
        public string[] HostOperations()
        {
            return OperationMethods().Select(m => m.GetCustomAttribute<ProgrammableOperationAttribute>().Name).ToArray();
        }

        /// <summary>Runs the programmable operation with this label; an int argument is parsed from text.</summary>
        public object HostRunOperation(string label, string argument = null)
        {
            MethodInfo method = OperationMethods().FirstOrDefault(m =>
                string.Equals(m.GetCustomAttribute<ProgrammableOperationAttribute>().Name, label, StringComparison.OrdinalIgnoreCase));
            if (method == null) throw new ArgumentException("No programmable operation named " + label + ".");
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = parameters.Select(p => Convert.ChangeType(argument, p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            try { return method.Invoke(this, values); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Subscribes to every ProgrammableEvent; the handler gets the event's label and its arguments.</summary>
        public void HostListenToEvents(Action<string, EventArgs> handler)
        {
            foreach (EventInfo info in GetType().GetEvents())
            {
                ProgrammableEventAttribute attribute = info.GetCustomAttribute<ProgrammableEventAttribute>();
                if (attribute == null) continue;
                string label = attribute.Name;
                Type argsType = info.EventHandlerType.GetGenericArguments()[0];
                MethodInfo bridge = typeof(AExtensionDevice).GetMethod("EventBridge", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(argsType);
                info.AddEventHandler(this, (Delegate)bridge.Invoke(null, new object[] { label, handler }));
            }
        }

        private static EventHandler<TArgs> EventBridge<TArgs>(string label, Action<string, EventArgs> handler) where TArgs : EventArgs
        {
            return delegate(object sender, TArgs args) { handler(label, args); };
        }

        private IEnumerable<MethodInfo> OperationMethods()
        {
            return GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<ProgrammableOperationAttribute>() != null);
        }
    }
}
