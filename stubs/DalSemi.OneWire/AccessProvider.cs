// Stand-in for the 1-Wire vendor API's AccessProvider, which no package registry serves.
// It hands out a PortAdapter over the folder named by ONEWIRE_BUS, which stands for the
// reader's bus; without that folder it fails as for a reader that is not plugged in.
using System;
using System.IO;
using DalSemi.OneWire.Adapter;

namespace DalSemi.OneWire
{
    public static class AccessProvider
    {
        public static PortAdapter GetAdapter(string adapterName, string portName)
        {
            string bus = Environment.GetEnvironmentVariable("ONEWIRE_BUS");
            if (string.IsNullOrEmpty(bus) || !Directory.Exists(bus))
            {
                throw new IOException("No " + adapterName + " adapter on " + portName + ": bus folder '" + bus + "' not found (ONEWIRE_BUS)");
            }
            return new PortAdapter(bus);
        }
    }
}
