// Plain stand-in for the Crestron Home driver SDK, the host side that loads a driver. It lets the
// host hand the driver its settings, send it commands and programming actions, read its properties
// and UI definition, and receive the events it raises. Nothing more.
using System;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What a driver exposes to the host: properties, events, UI definition and commands.</summary>
    public abstract class DriverEntity : IDisposable
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public event Action<string, object> PropertyChanged;
        public event Action<string> EventRaised;

        public abstract string UiDefinition { get; }

        public object GetProperty(string name)
        {
            lock (_properties)
            {
                object value;
                return _properties.TryGetValue(name, out value) ? value : null;
            }
        }

        protected void SetProperty(string name, object value)
        {
            lock (_properties)
            {
                object old;
                if (_properties.TryGetValue(name, out old) && Equals(old, value)) return;
                _properties[name] = value;
            }
            PropertyChanged?.Invoke(name, value);
        }

        protected void RaiseEvent(string eventId) => EventRaised?.Invoke(eventId);

        public abstract void HandleCommand(string command);

        public abstract void HandleProgrammingAction(string action);

        public virtual void Dispose()
        {
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>The settings the installer enters for a driver; the host hands them over here.</summary>
    public sealed class ConfigurationController
    {
        readonly Action<IReadOnlyDictionary<string, string>> _apply;

        public ConfigurationController(Action<IReadOnlyDictionary<string, string>> apply)
        {
            _apply = apply;
        }

        public void Configure(IReadOnlyDictionary<string, string> values) => _apply(values);
    }

    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, DriverEntity entity, ConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public DriverEntity Entity { get; }
        public ConfigurationController ConfigurationController { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }
    }

    public sealed class DriverImplementationResources
    {
        DriverImplementationResources(Assembly driverAssembly)
        {
            DriverAssembly = driverAssembly;
        }

        public Assembly DriverAssembly { get; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint) =>
            new DriverImplementationResources(entryPoint.Assembly);
    }

    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>The host's handle on one driver instance.</summary>
    public abstract class DriverController : IDisposable
    {
        public abstract DriverEntity Entity { get; }
        public abstract void Configure(IReadOnlyDictionary<string, string> settings);
        public abstract void SendCommand(string command);
        public abstract void RunProgrammingAction(string action);
        public abstract void Dispose();
    }

    public sealed class DispatchingDeviceController : DriverController
    {
        readonly ConfigurableDriverEntity _wrapper;

        public DispatchingDeviceController(ConfigurableDriverEntity wrapper, DriverControllerCreationArgs args)
        {
            _wrapper = wrapper;
        }

        public override DriverEntity Entity => _wrapper.Entity;

        public override void Configure(IReadOnlyDictionary<string, string> settings) =>
            _wrapper.ConfigurationController.Configure(settings);

        public override void SendCommand(string command) => _wrapper.Entity.HandleCommand(command);

        public override void RunProgrammingAction(string action) => _wrapper.Entity.HandleProgrammingAction(action);

        public override void Dispose() => _wrapper.Entity.Dispose();
    }
}
