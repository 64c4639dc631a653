using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text.Json;
using DriverObject;
using Operation;
using SimulatedView;

// A host's part: finds the driver through MEF by its Symbol, connects the device of the JSON file
// named by the first argument, then writes PATH=VALUE and reads PATH arguments, and prints every
// report until Enter is pressed.
var container = new CompositionContainer(new AssemblyCatalog(typeof(SubSimulatedServer).Assembly));
IOperation driver = container.GetExports<IOperation, IDictionary<string, object>>()
    .First(e => Equals(e.Metadata["Symbol"], "Simulated")).Value;
var device = JsonSerializer.Deserialize<Device<Group<Item>>>(File.ReadAllText(args[0]));

driver.OperationComplete += (read, items) =>
    Console.WriteLine("{0}: {1}", read ? "read" : "write", string.Join(", ", items.Select(i => i.Path + "=" + i.Value)));
driver.Connect(device);

List<Item> points = device.ListItems.Where(g => g.ListItems != null).SelectMany(g => g.ListItems).ToList();
foreach (string arg in args.Skip(1))
{
    string[] pathValue = arg.Split('=', 2);
    var item = new SubItem { Path = pathValue[0] };
    if (pathValue.Length == 1)
    {
        driver.ReadRun(device.Name, new List<SubItem> { item });
        continue;
    }
    item.Value = points.First(p => p.Path == item.Path).DataType switch
    {
        "Boolean" => bool.Parse(pathValue[1]),
        "Int16" => short.Parse(pathValue[1]),
        "Int32" => int.Parse(pathValue[1]),
        _ => pathValue[1],
    };
    driver.WriteRun(device.Name, new List<SubItem> { item });
}
Console.ReadLine();
