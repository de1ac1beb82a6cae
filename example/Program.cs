/*
 * Runs one scenario of the example: `dotnet run --project example -- <scenario>`.
 * Each scenario is a class named <Scenario>Scenario with a static Run method.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;

string scenario = args.Length > 0 ? args[0] : "start";
var scenarios = typeof(HostLevel).Assembly.GetTypes().Where(t => t.Name.EndsWith("Scenario") && t.GetMethod("Run") != null).ToList();
var chosen = scenarios.FirstOrDefault(t => t.Name.Equals(scenario + "Scenario", StringComparison.OrdinalIgnoreCase));
if (chosen == null)
{
    Console.WriteLine("Scenarios: " + string.Join(", ", scenarios.Select(t => t.Name[..^8].ToLowerInvariant())));
    return 1;
}
chosen.GetMethod("Run").Invoke(null, null);
return Frame.Errors.Count == 0 ? 0 : 2;
