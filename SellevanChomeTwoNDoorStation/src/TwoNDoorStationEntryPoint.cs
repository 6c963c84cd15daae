/*
 * When asked for a driver controller, loads this assembly's implementation resources, builds the
 * door station entity from them, wraps it with its configuration controller, and returns it inside
 * a dispatching controller.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Chome.TwoNDoorStation
{
    public class TwoNDoorStationEntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var implementation = DriverImplementationResources.FromCreationArgs(args, typeof(TwoNDoorStationEntryPoint));
            var driver = new TwoNDoorStationEntity(args,implementation);
            // The wrapper is keyed by the entity's own controller id, so it must be built after
            // the entity exists.
            var driverWrapper = new ConfigurableDriverEntity(driver.ControllerId, driver, driver.ConfigurationController);
            return new DispatchingDeviceController(driverWrapper, args);
        }
    }
}
