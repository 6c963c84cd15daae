// Plays Crestron Home's part, and no more: loads the driver through its entry point, hands it the
// settings given as name=value arguments (address, username, password, dialNumber, licenceKey),
// shows its UI definition, sends each typed line to it as a command (S1Open, DIAL, ...) or, for
// switch{n}On / switch{n}Off, as a programming action, and prints every property change and event.
using System;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Sellevan.Chome.TwoNDoorStation;

var settings = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
var controller = new TwoNDoorStationEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs("doorstation1"));
controller.Entity.PropertyChanged += (name, value) => Console.WriteLine($"property {name} = {value}");
controller.Entity.EventRaised += id => Console.WriteLine($"event {id}");
controller.Configure(settings);

Console.WriteLine(controller.Entity.UiDefinition);
Console.WriteLine("Commissioning API: http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CWS_PORT") ?? "50080") + "/doorstation1/");
Console.WriteLine("Type a command (S1Open, S1Close, DIAL, HANGUP) or programming action (switch1On, switch1Off); 'quit' stops.");
string line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    if (line.StartsWith("switch")) controller.RunProgrammingAction(line.Trim());
    else if (line.Trim().Length > 0) controller.SendCommand(line.Trim());
}
controller.Dispose();
