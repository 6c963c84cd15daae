// Runs the stand-in 2N door station by hand. Settings from the command line, e.g.
//   --Port 8443 --Username admin --Password 2n --Switch3:Enabled true --Switch2:Mode monostable
using System;
using Microsoft.Extensions.Configuration;
using TwoNStandIn;

var settings = new DoorStationSettings();
new ConfigurationBuilder().AddCommandLine(args).Build().Bind(settings);
var station = new StandInDoorStation(settings);
await station.StartAsync();
Console.WriteLine($"2N stand-in on https://127.0.0.1:{station.Port}/api/ (user {settings.Username}); Ctrl+C stops it.");
await station.WaitForShutdownAsync();
