/*
 * Stand-in for WMI (System.Management), whose classes throw NotImplementedException under Mono.
 * It answers the one WMI class that CyreZo asks for, Win32_NetworkAdapterConfiguration, with one
 * instance per network interface of this machine, and holds only the members that CyreZo calls.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace System.Management
{
	public class ManagementClass
	{
		private readonly string path;

		public ManagementClass(string path)
		{
			this.path = path;
		}

		public ManagementObjectCollection GetInstances()
		{
			// Any other class throws NotSupportedException here at once, where WMI throws
			// ManagementException instead.
			if (path != "Win32_NetworkAdapterConfiguration")
				throw new NotSupportedException("The stand-in for WMI has no class " + path + ".");
			List<ManagementObject> instances = new List<ManagementObject>();
			// Each instance holds only Description and SettingID, taken from NetworkInterface,
			// where WMI gives many more properties.
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				instances.Add(new ManagementObject(new PropertyData("Description", adapter.Description),
					new PropertyData("SettingID", adapter.Id)));
			return new ManagementObjectCollection(instances);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> instances;

		internal ManagementObjectCollection(List<ManagementObject> instances)
		{
			this.instances = instances;
		}

		public IEnumerator GetEnumerator()
		{
			return instances.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		private readonly PropertyData[] properties;

		internal ManagementObject(params PropertyData[] properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName]
		{
			get
			{
				foreach (PropertyData property in properties)
					if (property.Name == propertyName)
						return property.Value;
				// An unknown property throws ArgumentException in this stub, unlike WMI, which
				// throws ManagementException.
				throw new ArgumentException("Not found: " + propertyName);
			}
		}

		public PropertyData[] Properties
		{
			get { return properties; }
		}
	}

	public class PropertyData
	{
		internal PropertyData(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public object Value { get; private set; }
	}
}
