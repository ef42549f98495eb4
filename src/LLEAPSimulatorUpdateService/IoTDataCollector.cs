/*
 * Measures service startup timing and stores it in a JSON config store. CollectStartupTimes reads
 * the last Windows boot time through WMI and the firmware POST duration from the registry, stamps
 * when the service became ready, then calls StoreCollectedTimes. The instance's creation time
 * counts as the service start, so the object should be built early in startup.
 */
using Lleap.Common.Abstractions;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Lleap.Simulator.Update.Common;
using System;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LLEAPSimulatorUpdateService
{
	internal class IoTDataCollector
	{
		private DateTime _created = DateTime.Now;
		/// <summary>
		/// MaxValue means the boot time is unknown; StoreCollectedTimes relies on it failing the
		/// earlier-than-now check.
		/// </summary>
		private DateTime _lastWindowsBoot = DateTime.MaxValue;
		private DateTime _lleapSUSReady = DateTime.Now;
		private TimeSpan _biosBootDuration = TimeSpan.Zero;
		private const string _bootTimeSection = "BootTime";

		/// <summary>
		/// Shared by all instances; values are written under dotted keys prefixed with the BootTime
		/// section.
		/// </summary>
		private static ConfigStore _legacyDotNetStore = new ConfigStore(o => Log.Info(o), Path.Combine(new ConfigStore().Build<IBaseFolders>().DataFolder, "IoTData", "legacyDotNet.json"));
		
		/// <summary>
		/// Runs the WMI query on a separate task and waits at most 5000 ms. A timeout or any fault,
		/// including the FileNotFoundException thrown when the query returns no rows, yields null.
		/// A task that times out is not awaited further.
		/// </summary>
		internal DateTime? GetLastBootupTime()
		{
			//sometimes this query never returns,  so run it in a separate thread
			var t = new Task<DateTime>(() =>
			{
				try
				{
					Log.Info("IoTDataCollector");
                    ManagementScope scope = new ManagementScope("root\\cimv2");
                    Log.Info("Create query for boot time");
                    ObjectQuery query = new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem");
                    Log.Info("Run query");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        Log.Info("Searcher");
                        using (ManagementObjectCollection results = searcher.Get())
                        {
                            Log.Info("Collection");
                            foreach (ManagementObject mo in results)
                            {
                                Log.Info("Item");
                                try
                                {
                                    Log.Info("Found last bootup time");
                                    // Returns on the first row only; the CIM datetime string is
                                    // converted to a local DateTime.
                                    return ManagementDateTimeConverter.ToDateTime(mo["LastBootUpTime"].ToString());
                                }
                                catch (Exception exc)
                                {
                                    Log.Info(exc, "Error getting LastBootupTime (inside)");
                                    throw exc;
                                }
                            }
                        }
                    }
                }
				catch (Exception exc)
				{
					Log.Info(exc, "Error getting LastBootupTime (outside)");
					throw exc;
				}
				throw new FileNotFoundException();
            });
			t.Start();
			bool completed = t.Wait(5000);
			if (completed && !t.IsFaulted)
				return t.Result;
			return null;
        }


        internal void CollectStartupTimes()
        {
            try
            {


                //get the absolute last time the windows container was booted
                DateTime? lastBootTimeWindows = GetLastBootupTime();
                if (lastBootTimeWindows.HasValue)
                {
                    _lastWindowsBoot = lastBootTimeWindows.Value;
                }

                //get the time it took to boot into the windows container
                using (IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\Power"))
                {
                    if (key != null)
                    {
                        // FwPOSTTime is read as a whole number of milliseconds, so 8500 gives a
                        // BIOS duration of 8.5 seconds. A non-numeric value throws and is caught
                        // below.
                        object obj = key.GetValue("FwPOSTTime");
                        if (obj != null)
                        {
                            _biosBootDuration = new TimeSpan(0, 0, 0, 0, int.Parse(obj.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info(e, $"Error in {nameof(CollectStartupTimes)}");
            }

            // Reached even after an error above, so the start and ready times are stored in every
            // case.
            _lleapSUSReady = DateTime.Now;
            StoreCollectedTimes();
        }

        private void StoreCollectedTimes()
		{



			try
			{
				_legacyDotNetStore.SetValue($"{_bootTimeSection}.lleapsus_start", JsonConvert.SerializeObject(_created));
				_legacyDotNetStore.SetValue($"{_bootTimeSection}.lleapsus_ready", JsonConvert.SerializeObject(_lleapSUSReady));
				// Durations are written only if a POST time was read and a real boot time replaced
				// MaxValue. Example: boot at 10:00:00 and instance created at 10:01:30 gives
				// windows_3g_boot_ms of 90000.
				if (_biosBootDuration.TotalSeconds != 0 && _lastWindowsBoot < DateTime.Now)
				{
					var durationFromWindowsContainerStart = (long)(_created - _lastWindowsBoot).TotalMilliseconds;

					_legacyDotNetStore.SetValue($"{_bootTimeSection}.bios_3g_boot_ms", $"{(long)_biosBootDuration.TotalMilliseconds}");
					_legacyDotNetStore.SetValue($"{_bootTimeSection}.windows_3g_boot_ms", $"{durationFromWindowsContainerStart}");
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Unable to store collected times");
			}
		}

	}
}
