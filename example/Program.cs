using System;
using Devices;

namespace Example
{
    /// <summary>
    /// Prints the device tree, after a safe removal of the device whose instance ID is given.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                var device = Device.FromInstanceID(args[0]);
                try
                {
                    var name = device.DisplayName;
                    device.RequestSafeRemoval();
                    Console.WriteLine("Safe removal of {0} done; the tree now:", name);
                }
                catch (Exception e) when (e is DeviceException || e is InvalidOperationException)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }
            }
            Print(Device.Root, 0);
            return 0;
        }

        private static void Print(Device device, int depth)
        {
            Console.WriteLine("{0}{1} [{2}]", new string(' ', 2 * depth), device.DisplayName, device.InstanceID);
            foreach (var child in device.Children)
            {
                Print(child, depth + 1);
            }
        }
    }
}
