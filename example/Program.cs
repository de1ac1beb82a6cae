/*
 * Runs one scenario of the example: `dotnet run --project example -- <scenario>`.
 */
using System;
using Example;
using UnityEngine;

string scenario = args.Length > 0 ? args[0] : "start";
switch (scenario)
{
    case "start":
        // A config from an older version: only the legacy General/ActivateKey is set.
        HostLevel.LoadPlugin("[General]\nActivateKey = G\n");
        Console.WriteLine("Config after Awake:");
        Console.WriteLine(System.IO.File.ReadAllText(HostLevel.Plugin.Config.ConfigFilePath));
        HostLevel.Build();
        HostLevel.Step(120);
        Console.WriteLine($"Frames ticked: {Time.frameCount}, exceptions: {Frame.Errors.Count}");
        break;
    default:
        Console.WriteLine("Scenarios: start");
        return 1;
}
return Frame.Errors.Count == 0 ? 0 : 2;
