/*
 * Stand-in for the Service Control Manager (System.ServiceProcess), whose ServiceController throws
 * NotImplementedException under Mono. Its service database is where Windows keeps it, the subkeys
 * of HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services (in Mono's registry), and a service's
 * state is the value "Status" of its key (a ServiceControllerStatus; Stopped while unset).
 * It holds only the members that CyreZo calls.
 */
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class TimeoutException : SystemException
	{
		public TimeoutException(string message) : base(message)
		{
		}
	}

	public class ServiceController : IDisposable
	{
		private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

		public string ServiceName { get; set; }

		public static ServiceController[] GetServices()
		{
			using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
			{
				if (services == null)
					return new ServiceController[0];
				return Array.ConvertAll(services.GetSubKeyNames(), name => new ServiceController { ServiceName = name });
			}
		}

		public ServiceControllerStatus Status
		{
			get
			{
				using (RegistryKey key = openKey(false))
					return (ServiceControllerStatus)(int)key.GetValue("Status", (int)ServiceControllerStatus.Stopped);
			}
		}

		public void Start()
		{
			setStatus(ServiceControllerStatus.Running);
		}

		public void Stop()
		{
			setStatus(ServiceControllerStatus.Stopped);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime giveUp = DateTime.UtcNow + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.UtcNow >= giveUp)
					throw new TimeoutException("The service " + ServiceName + " did not reach " + desiredStatus + " in time.");
				Thread.Sleep(250);
			}
		}

		public void Close()
		{
		}

		public void Dispose()
		{
		}

		private void setStatus(ServiceControllerStatus status)
		{
			using (RegistryKey key = openKey(true))
				key.SetValue("Status", (int)status);
		}

		private RegistryKey openKey(bool writable)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, writable);
			if (key == null)
				throw new InvalidOperationException("The service " + ServiceName + " is not registered.");
			return key;
		}
	}
}
