/*
 * Finds, downloads and installs pending Windows updates through the Windows Update Agent COM API,
 * and records what it finds as JSON in the download area. CheckForUpdates and PerformUpdates both
 * call Search, which drops feature packs, driver sets and upgrades. Both then turn each found
 * update into a WindowsUpdateItem tree with CreateUpdateItem and write the list to
 * winupdates_available.json. PerformUpdates loops through search, one download task per update and
 * PerformUpdate for each install, keeping per-update results keyed by UpdateID. At the end of a
 * pass it may run a system file scan, compare results with winupdates_last_pass.json to avoid
 * reboot loops, and then either exit the process for a reboot or clean the Windows download
 * folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using Newtonsoft.Json;
using System.Web.Http;
using System.Web.Http.Description;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using WUApiLib;

namespace LLEAPSimulatorUpdateService
{
	public class WindowsUpdateManager : IDownloadProgressChangedCallback, IInstallationProgressChangedCallback, IDownloadCompletedCallback, IInstallationCompletedCallback
	{
		/// <summary>
		/// Path of the JSON list of available updates. CheckForUpdates and PerformUpdates both
		/// overwrite it, so it always holds the latest search from either path.
		/// </summary>
		public string GetFilePath()
		{
			var workingFolder = FolderManager.GetDownloadArea();
			return Path.Combine(workingFolder, "winupdates_available.json");
		}

		/// <summary>
		/// Static, so the "check already running" guard is shared by every instance of the manager.
		/// It is read and written only under _threadLock.
		/// </summary>
		private static bool _isCheckingForUpdates = false;
		private static object _threadLock = new object();

		/// <summary>
		/// Holds the serialized install results of the last pass that asked for a reboot.
		/// PerformUpdates compares against it to detect a reboot loop.
		/// </summary>
		private string GetUpdateResultsFilePath()
		{
			var workingFolder = FolderManager.GetDownloadArea();
			return Path.Combine(workingFolder, "winupdates_last_pass.json");
		}

		/// <summary>
		/// Returns null when another check is already running or when the check fails. Otherwise it
		/// returns the not-installed updates, which are also written to GetFilePath. With
		/// ignoreError set, a failure leaves no file behind, because the old file was deleted
		/// before the check began.
		/// </summary>
		public WindowsUpdates CheckForUpdates(bool ignoreError = false)
		{
			try
			{
				lock (_threadLock)
				{
					// The test and the set happen inside one lock, so two concurrent callers
					// cannot both get past this guard.
					if (_isCheckingForUpdates)
					{
						Log.Info("Already checking for win updates");
						return null;
					}
					_isCheckingForUpdates = true;
				}

				// Verify that we have internet before we even attempt this.
				// Otherwise mstsc of remote desktop would frequently crash on start (due to calling winupdate)
				var request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings.Get("InternetCheckUrl") ?? "https://www.simulator-vendor.example/");
				request.KeepAlive = false;
				// Timeout is in milliseconds, so the reachability probe gives up after 6 seconds
				// and the catch block handles it like any other failure.
				request.Timeout = 6000;
				Log.Info("Checking for windows updates...");

				// The old list is deleted before the probe, so a failed check never leaves a stale
				// list that looks current.
				File.Delete(GetFilePath());

				// The response body is not used. Only the exception thrown on an unreachable URL
				// matters, and it stops the check before Windows Update is touched.
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				{
				}

				var session = new UpdateSession();
				var list = Search(session);

				var result = new WindowsUpdates();

				foreach (IUpdate u in list)
				{
					// Search already asks for IsInstalled=0; this check filters again on the
					// object's current state.
					if (!u.IsInstalled)
					{
						var item = CreateUpdateItem(u);
						result.available.Add(item);
					}
				}

				File.WriteAllText(GetFilePath(), JsonConvert.SerializeObject(result));

				Log.Info("Done checking for windows updates...");
				lock (_threadLock)
				{
					_isCheckingForUpdates = false;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error checking for updates");
				if (ignoreError)
				{
					Log.Info("Ignoring error (since it's part of startup)");
				}
				else
				{
					var result = new WindowsUpdates { error = e.ToString() };
					File.WriteAllText(GetFilePath(), JsonConvert.SerializeObject(result));
				}
			}

			// Reached only after an exception, because the success path returns above. The flag is
			// reset here so later checks are not blocked forever.
			lock (_threadLock)
			{
				_isCheckingForUpdates = false;
			}

			Log.Info("Finished checking for updates");
			return null;
		}

		/// <summary>
		/// Builds a serializable item from a COM update, recursing into bundled updates that are
		/// not installed. Each property is read in its own try block, so a COM property that throws
		/// leaves only that field at its default and the rest are still filled.
		/// </summary>
		private WindowsUpdateItem CreateUpdateItem(WUApiLib.IUpdate update)
		{
			var minSize = Convert.ToInt64(update.MinDownloadSize);
			var maxSize = Convert.ToInt64(update.MaxDownloadSize);
			var item = new WindowsUpdateItem();
			item.title = update.Title;

			try
			{
				if (update.BundledUpdates == null || update.BundledUpdates.Count == 0)
				{
					// Without bundles the minimum download size is used when it is positive, else
					// the maximum. For example, min 0 and max 5,000,000 gives a size of 5,000,000.
					item.size = minSize > 0 ? minSize : maxSize;
				}
				else
				{
					// With bundles the parent's own sizes are ignored. The size is the sum of
					// MaxDownloadSize over bundled updates that are not installed, so bundles of
					// 10 MB (installed) and 20 MB (not installed) give 20 MB.
					var bundledSize = 0L;
					foreach (var subItem in update.BundledUpdates)
					{
						var subItemUpdate = subItem as WUApiLib.IUpdate;
						if (!subItemUpdate.IsInstalled)
						{
							bundledSize += Decimal.ToInt64(subItemUpdate.MaxDownloadSize);
							Log.Info("SubItem: " + subItemUpdate.Title + " has size " + Decimal.ToInt64(subItemUpdate.MaxDownloadSize));
						}
					}
					item.size = bundledSize;
				}
				Log.Info("Item: " + item.title + " has size " + item.size + " and " + update.BundledUpdates.Count + " bundled updates");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			try
			{
				item.is_downloaded = update.IsDownloaded;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			try
			{
				item.description = update.Description;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			try
			{
				item.id = update.Identity.UpdateID;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			try
			{
				foreach (string id in update.SupersededUpdateIDs)
				{
					item.supersedes.Add(id);
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			try
			{
				// Only bundled updates that are not installed become child items. Each child is
				// built by the same method, so it gets its own size, ids and bundles.
				foreach (IUpdate bundle in update.BundledUpdates)
				{
					if (!bundle.IsInstalled)
					{
						item.bundles.Add(CreateUpdateItem(bundle));
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			try
			{
				foreach (IUpdateDownloadContent dlc in update.DownloadContents)
				{
					item.downloads.Add(new WindowsUpdateItemDownload { url = dlc.DownloadUrl });
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing update item");
			}
			return item;
		}

		/// <summary>
		/// Windows Update search syntax asking for updates that are neither installed nor present.
		/// The criteria string is passed unchanged to IUpdateSearcher.Search.
		/// </summary>
		private const string _searchCriteria = "IsInstalled=0 AND IsPresent=0 ";

		/// <summary>
		/// Runs an online search and keeps updates that pass two filters: no blocked category, and,
		/// when specificTitle is given, a title that contains it. An update that throws while being
		/// filtered is logged and skipped, not added.
		/// </summary>
		private List<IUpdate> Search(WUApiLib.UpdateSession session, string specificTitle = null)
		{
			var updates = new List<IUpdate>();
			Log.Info("Searching for windows updates...");
			var searcher = session.CreateUpdateSearcher();
			searcher.Online = true;
			var searchResult = searcher.Search(_searchCriteria);
			Log.Info("Iterate them");
			for (var i = 0; i < searchResult.Updates.Count; i++)
			{
				try
				{
					var update = searchResult.Updates[i];

					Log.Info("Checking filtering for " + update.Title);

					var removed = false;
					// Every category is checked, and one blocked category is enough to drop the
					// update. The loop does not stop at the first match, so each matching category
					// is logged.
					foreach (var category in update.Categories)
					{
						var catid = (category as ICategory).CategoryID;
						var name = (category as ICategory).Name;
						if (catid == "B54E7D24-7ADD-428F-8B75-90A396FA584F" || // Feature Packs on most platforms
							catid == "E140075D-8433-45C3-AD87-E72345B36078" || // Driver Sets on most platforms
							catid == "9511D615-35B2-47BB-927F-F73D8E9260BB" || // Driver Sets on Windows XP Professional x64 Edition and Windows Server 2003
							name == "Upgrades")
						{
							Log.Info("Removing update based on category: " + catid);
							removed = true;
						}
					}
					if (removed)
					{
						continue;
					}
					if (!string.IsNullOrEmpty(specificTitle))
					{
						// The title match ignores case and is a substring match, so "abc" keeps an
						// update titled "xABCy". Updates with an empty title are dropped whenever
						// a filter is given.
						if (string.IsNullOrEmpty(update.Title) || !update.Title.ToLowerInvariant().Contains(specificTitle.ToLowerInvariant()))
						{
							Log.Info("Removing update based on not matching search criteria");
							continue;
						}
					}
					updates.Add(update);
				}
				catch (Exception e)
				{
					Log.Error(e, "Error in search");
				}
			}

			return updates;
		}

		/// <summary>
		/// Returns whether every handled update installed successfully. It may instead end the
		/// process with Environment.Exit(0) when a reboot is needed. progressCallback receives the
		/// stage, the title of the installing update and a percentage; the default writes to the
		/// shared servicing status.
		/// </summary>
		public bool PerformUpdates(Action<WindowsUpdateStateEnum, string, int> progressCallback = null, string specificTitle = null, bool noReboot = false)
		{
			if (progressCallback == null)
			{
				progressCallback = GenericProgressCallbackHandle;
			}

			// UpdateID mapped to install success. It is filled by the install step of one pass and
			// read by the completion check at the top of the next pass.
			var lastResults = new Dictionary<string, bool>();
			bool rebootRequired = false;
			bool cleanRequired = false;
			bool scanRequired = false;
			bool firstRun = true;

			List<IUpdate> list = null;

			var updateSession = new UpdateSession();

			while (true)
			{
				// Search
				progressCallback(WindowsUpdateStateEnum.search, null, 0);
				// firstRun is never set to false, so the search runs only on the first pass, while
				// list is still null. Later passes reuse the same list.
				if (!firstRun || list == null)
				{
					Log.Info("Perform updates");
					if (!string.IsNullOrEmpty(specificTitle))
					{
						Log.Info("Specific title: " + specificTitle);
					}
					list = Search(updateSession, specificTitle);

					// Save to file for analysis
					try
					{
						var filePath = GetFilePath();

						var result = new WindowsUpdates();

						foreach (IUpdate u in list)
						{
							if (!u.IsInstalled)
							{
								var item = CreateUpdateItem(u);
								result.available.Add(item);
							}
						}

						File.WriteAllText(filePath, JsonConvert.SerializeObject(result));
					}
					catch (Exception e)
					{
						Log.Error(e, "Exception trying to write update file");
					}
				}

				// Verify that we are done
				var allDone = true;
				// Pass 1: lastResults is empty, so allDone stays true only when the list is empty,
				// and the method returns true without downloading. Pass 2: every update with a
				// stored result is copied into installResult for the loop check below.
				var gotSuccess = true;
				var installResult = new WindowsUpdateInstallResults();
				foreach (var update in list)
				{
					try
					{
						if (lastResults.ContainsKey(update.Identity.UpdateID))
						{
							installResult.items.Add(new WindowsUpdateItemInstallResult
							{
								title = update.Title,
								id = update.Identity.UpdateID,
								success = lastResults[update.Identity.UpdateID]
							});
						}
						// Once one update has no result, allDone stays false. Later successes and
						// failures then no longer change gotSuccess.
						allDone &= lastResults.ContainsKey(update.Identity.UpdateID);
						if (allDone)
						{
							gotSuccess &= lastResults[update.Identity.UpdateID];
							if (!lastResults[update.Identity.UpdateID])
							{
								Log.Info(update.Identity.UpdateID + " had failed");
							}
						}
					}
					catch (Exception e)
					{
						Log.Error(e, "Error when checking results of last pass");
					}
				}

				// This forces the loop to end after the first pass that installed anything. If the
				// install loop broke early for a reboot, the updates left over count as a failure
				// instead of being tried again in this run.
				if (!allDone && lastResults.Keys.Count > 0)
				{
					gotSuccess = false;
					allDone = true;
				}

				if (allDone)
				{
					Log.Info("All updates handled (" + gotSuccess + ")");

					if (scanRequired)
					{
						progressCallback(WindowsUpdateStateEnum.repair, null, 0);

						Log.Info("Execute requested scan...");
						var scanProcess = Process.Start("cmd.exe", "/C sfc /scannow");
						// Waits at most 20 × 60 × 1000 = 1,200,000 ms, or 20 minutes, for the
						// system file scan. After that the method goes on whether or not the scan
						// has finished.
						scanProcess.WaitForExit(20 * 60 * 1000);

						// Wohoo, it could be we need yet another reboot
						rebootRequired = true;
					}

					if (rebootRequired)
					{
						progressCallback(WindowsUpdateStateEnum.reboot, null, 0);

						Log.Info("At least one install required reboot");
						Log.Info("Verify that we are not in an update loop");

						var filePath = GetUpdateResultsFilePath();
						var currentContent = JsonConvert.SerializeObject(installResult);

						// The check compares the whole serialized result set, ignoring case. If a
						// reboot ends with exactly the same titles, ids and outcomes, another
						// reboot is not attempted and the current success value is returned.
						if (File.Exists(filePath))
						{
							if (File.ReadAllText(filePath).Equals(currentContent, StringComparison.InvariantCultureIgnoreCase))
							{
								Log.Info("Content is same as last time, so we need to abort and not reboot again");
								return gotSuccess;
							}
							else
							{
								Log.Info("Content differs, so this is no reboot loop");
							}
						}
						else
						{
							Log.Info("No stored result from last update, so no risk of loop");
						}
						Log.Info("Storing current results");
						// The results are stored before the reboot, so the next run after the
						// reboot can detect that nothing changed.
						File.WriteAllText(filePath, currentContent);

						// Either the parameter or a winupdates_noreboot.txt file in the download
						// area stops the reboot. The results file has already been written at this
						// point.
						if (noReboot || File.Exists(Path.Combine(FolderManager.GetDownloadArea(), "winupdates_noreboot.txt")))
						{
							Log.Info("NoReboot requested, so skipping reboot");
							return gotSuccess;
						}

						// Stop the service before reeboot.
						Log.Info("Requesting reboot");

						// The reboot status is recorded in the registry before the process ends.
						// Environment.Exit means the caller never gets a return value on this
						// path.
						RegistryAccess.SetServiceStatus(ServiceStatusEnum.WindowsUpdateReboot);

						System.Environment.Exit(0);
					}
					else
					{
						if (!rebootRequired || cleanRequired) // If we changed the download folder, clean it so no risk of builtup content
						{
							CleanDownloadFolder();
						}
					}

					return gotSuccess;
				}

				Log.Info("Creating download jobs for " + list.Count);
				// Keeps the last non-zero (downloaded, total) byte pair for each job. A job that
				// later reports zero or throws still adds its last known bytes to the totals.
				var downloadJobResults = new Dictionary<IDownloadJob, Tuple<long, long>>();

				// Download
				{
					progressCallback(WindowsUpdateStateEnum.download, null, 0);
					var updatesToDownload = new List<IUpdate>();
					if (list != null)
					{
						foreach (var update in list)
						{
							try
							{
								// An update that is not yet downloaded and has bundles is
								// downloaded through its bundled updates, not itself. Bundles that
								// are already downloaded are queued too.
								if (!update.IsDownloaded)
								{
									if (update.BundledUpdates != null && update.BundledUpdates.Count > 0)
									{
										foreach (var subItem in update.BundledUpdates)
										{
											Log.Info("Adding download for bundle : " + (subItem as WUApiLib.IUpdate).Title);
											updatesToDownload.Add((subItem as WUApiLib.IUpdate));
										}
									}
									else
									{
										Log.Info("Adding download for content : " + update.Title);
										updatesToDownload.Add(update);
									}
								}
							}
							catch
							{
								Log.Info("Item failed to get IsDownloaded status");
							}
						}

						// Do actual download
						var tasks = new List<System.Threading.Tasks.Task>();
						var jobs = new List<IDownloadJob>();
						foreach (var update in updatesToDownload)
						{
							// Each update gets its own downloader and its own task, so downloads
							// run in parallel. This object is passed as the required callbacks,
							// but progress comes from polling the job every 250 ms.
							var task = new System.Threading.Tasks.Task(() =>
							{
								try
								{
									var downloader = updateSession.CreateUpdateDownloader();
									downloader.Updates = new UpdateCollection();
									downloader.Updates.Add(update);
									var downloadJob = downloader.BeginDownload(this, this, this);
									// jobs is shared with the monitoring loop below, so it is
									// always read and written under its own lock.
									lock (jobs)
									{
										jobs.Add(downloadJob);
									}
									var declaredOkLog = false;

									while (!downloadJob.IsCompleted)
									{
										lock (jobs)
										{
											try
											{
												if (!declaredOkLog && downloadJob.GetProgress().TotalBytesToDownload > 0)
												{
													declaredOkLog = true;
													Log.Info("Downloading " + downloadJob.GetProgress().TotalBytesToDownload + " bytes");
												}
											}
											catch
											{
											}
										}
										Thread.Sleep(250);
									}

									var downloadResult = downloader.EndDownload(downloadJob);
									if (downloadResult.ResultCode != OperationResultCode.orcSucceeded)
									{
										Log.Error("Failed to download something: " + downloadResult.ResultCode);
									}
								}
								catch (Exception e)
								{
									Log.Error(e, "Error downloading file");
								}
							});
							task.Start();
							tasks.Add(task);
						}

						// A stall timer: if the total of downloaded bytes stays the same for 4
						// minutes, the wait ends and the install step starts anyway.
						var timeout = new TimeSpan(0, 4, 0); // 4 minutes
						DateTime lastProgress = DateTime.Now;
						int lastCompletedCount = 0;
						int lastMirroredPercent = 0;
						int mirroredPercent = 100;
						long lastProgressValue = -1;

						while (true)
						{
							bool completedAll = true;
							foreach (var task in tasks)
							{
								completedAll &= task.IsCompleted;
							}
							if (completedAll)
							{
								Log.Info("All downloads completed");
								break;
							}
							else
							{
								lock (jobs)
								{
									int completedCount = 0;
									long totalToDownload = 0;
									long totalDownloaded = 0;

									foreach (var job in jobs)
									{
										try
										{
											var toDownload = Decimal.ToInt64(job.GetProgress().TotalBytesToDownload);
											var downloaded = Decimal.ToInt64(job.GetProgress().TotalBytesDownloaded);
											// completedCount counts jobs that have reported any
											// bytes so far, not jobs that have finished.
											if (downloaded > 0 || toDownload > 0)
											{
												totalToDownload += toDownload;
												totalDownloaded += downloaded;
												downloadJobResults[job] = new Tuple<long, long>(downloaded, toDownload);
												completedCount++;
											}
											else if (downloadJobResults.ContainsKey(job))
											{
												totalDownloaded += downloadJobResults[job].Item1;
												totalToDownload += downloadJobResults[job].Item2;
												completedCount++;
											}
										}
										catch
										{
											if (downloadJobResults.ContainsKey(job))
											{
												totalDownloaded += downloadJobResults[job].Item1;
												totalToDownload += downloadJobResults[job].Item2;
												completedCount++;
											}
										}
									}

									var readableTotalDownloaded = totalDownloaded;
									if (totalToDownload > 0)
									{
										// totalDownloaded is reused as a percentage from here on.
										// readableTotalDownloaded keeps the raw byte count that
										// the stall timer uses.
										totalDownloaded = totalDownloaded * 100 / totalToDownload;

										if (completedCount != lastCompletedCount && jobs.Count > 1)
										{
											lastMirroredPercent = lastCompletedCount * 100 / jobs.Count;
											mirroredPercent = completedCount * 100 / jobs.Count;
											lastCompletedCount = completedCount;
										}

										if (jobs.Count > 1)
										{
											// With several jobs, the overall percentage is
											// squeezed into the band between the two latest
											// reporting fractions. For example, 4 jobs going from
											// 1 to 2 reporting gives a band of 25 to 50, so raw
											// 60% reports 25 + 60 × 25 / 100 = 40.
											totalDownloaded = lastMirroredPercent + totalDownloaded * (mirroredPercent - lastMirroredPercent) / 100;
										}

										progressCallback(WindowsUpdateStateEnum.download, null, (int)totalDownloaded);
									}

									if (readableTotalDownloaded != lastProgressValue)
									{
										lastProgressValue = readableTotalDownloaded;
										lastProgress = DateTime.Now;
									}

									if (DateTime.Now - lastProgress > timeout)
									{
										Log.Error("No progress for download. Timed out.");
										// Setting cleanRequired means the Windows download folder
										// is deleted when the pass ends without a reboot.
										cleanRequired = true; // No matter what, we want to try cleaning up after a timeout, since that
										// is often the cause (links seem to go dead)
										try
										{
											foreach (var job in jobs)
											{
												Log.Info(job.Updates[0].Title + " : " + job.GetProgress().TotalBytesDownloaded + " / " + job.GetProgress().TotalBytesToDownload);
											}
											break;
										}
										catch (Exception e)
										{
											Log.Error(e, "Error listing job progress");
											break;
										}
									}
								}
								Thread.Sleep(1000);
							}
						}
					}
				}

				progressCallback(WindowsUpdateStateEnum.install, null, 0);
				// Updates are installed in list order, including those whose download failed or
				// timed out. PerformUpdate records such failures in the result map.
				foreach (IUpdate updateFromDownload in list)
				{
					var newResults = PerformUpdate(updateSession, updateFromDownload, false, ref rebootRequired, ref scanRequired, progressCallback);
					var newResultSuccess = true;
					foreach (var pair in newResults)
					{
						lastResults[pair.Key] = pair.Value;
						newResultSuccess &= pair.Value;
					}
					// rebootRequired and scanRequired are never cleared during a run. After the
					// first update that needs a reboot, every later successful update also ends
					// the install loop at once.
					if (rebootRequired | scanRequired)
					{
						if (newResultSuccess)
						{
							Log.Info("Reboot was requested, and since the last update was OK, we break the update loop and save a schedule to resume installation after reboot");
							break;
						}
						else
						{
							Log.Info("Reboot was requested, but last update FAILED, so we continue anyway");
						}
					}
				}
			}
		}

		/// <summary>
		/// Default progress handler. It replaces the whole summary in the shared static
		/// ServicingStatus on every call and marks Windows Update as running; it never clears that
		/// flag.
		/// </summary>
		private void GenericProgressCallbackHandle(WindowsUpdateStateEnum state, string title, int progress)
		{
			InstallationManager.ServicingStatus.windows_update_running = true;
			InstallationManager.ServicingStatus.windows_updates_progress = new RunningWindowsUpdatesSummary
			{
				current_update_installing = title,
				downloading = state == WindowsUpdateStateEnum.download,
				installing = state == WindowsUpdateStateEnum.install,
				repairing = state == WindowsUpdateStateEnum.repair,
				searching = state == WindowsUpdateStateEnum.search,
				progress = progress
			};
		}

		/// <summary>
		/// Stops the BITS and Windows Update services and waits for each stop command to finish, so
		/// no files in the folder stay in use. The folder and everything in it are then deleted; a
		/// failed delete is only logged.
		/// </summary>
		private void CleanDownloadFolder()
		{
			var path = @"C:\Windows\SoftwareDistribution\Download";
			if (Directory.Exists(path))
			{
				Process.Start("sc", "stop bits").WaitForExit();
				Process.Start("sc", "stop wuauserv").WaitForExit();

				Log.Info("Cleaning download folder");
				try
				{
					Directory.Delete(path, true);
				}
				catch
				{
					Log.Info("Unable to clean all download");
				}
			}
		}

		/// <summary>
		/// Installs one update and returns success per UpdateID for the update and any bundled
		/// updates. Bundled children are called with isBundled true, so they are never installed on
		/// their own and are reported as true. The parent gets the AND of its children, which is
		/// then replaced by its own install result.
		/// </summary>
		private Dictionary<string, bool> PerformUpdate(WUApiLib.UpdateSession session, WUApiLib.IUpdate update, bool isBundled, ref bool rebootRequired, ref bool scanRequired, Action<WindowsUpdateStateEnum, string, int> progressCallback)
		{
			var results = new Dictionary<string, bool>();
			// It starts empty so the catch block has a key even when reading Identity itself
			// threw. In that case the failure is stored under the empty key.
			var updateId = "";
			try
			{
				updateId = update.Identity.UpdateID;

				Log.Info("Perform update for " + update.Identity.UpdateID);
				if (!string.IsNullOrEmpty(update.Title))
				{
					Log.Info(update.Title);
				}

				if (update.BundledUpdates != null && update.BundledUpdates.Count > 0)
				{
					Log.Info("Update has bundles, so go through them");
					var bundleSuccess = true;
					foreach (var subItem in update.BundledUpdates)
					{
						var bundleResults = PerformUpdate(session, subItem as IUpdate, true, ref rebootRequired, ref scanRequired, progressCallback);
						foreach (var pair in bundleResults)
						{
							results[pair.Key] = pair.Value;
							bundleSuccess &= pair.Value;
						}
					}
					results[update.Identity.UpdateID] = bundleSuccess;
				}

				if (!update.IsInstalled && !isBundled)
				{
					Log.Info("Accept eula");
					if (!update.EulaAccepted)
					{
						update.AcceptEula();
					}

					Log.Info("Installing");
					var installer = session.CreateUpdateInstaller();
					var updatesToInstall = new UpdateCollection();
					updatesToInstall.Add(update);
					installer.Updates = updatesToInstall;
					var installationJob = installer.BeginInstall(this, this, this);

					var lastProgressValue = -1;
					// PercentComplete is polled every 250 ms, and the callback runs only when the
					// value changes. Errors while reading progress are ignored until the job
					// finishes.
					while (!installationJob.IsCompleted)
					{
						try
						{
							var progressValue = installationJob.GetProgress().PercentComplete;
							if (progressValue != lastProgressValue)
							{
								lastProgressValue = progressValue;
								progressCallback(WindowsUpdateStateEnum.install, update.Title, progressValue);
							}
						}
						catch
						{
						}
						Thread.Sleep(250);
					}

					var result = installer.EndInstall(installationJob);

					results[update.Identity.UpdateID] = result.ResultCode == OperationResultCode.orcSucceeded;
					if (results[update.Identity.UpdateID])
					{
						Log.Info("Installation succeeded");
					}
					else
					{
						Log.Info("Installation failed: " + result.HResult);
						// The HResult is masked to 32 bits and compared with 0x80240022. On a
						// match a system file scan is requested, which PerformUpdates runs when
						// the pass ends.
						if ((result.HResult & unchecked((uint)-1)) == 0x80240022)
						{
							Log.Info("Problems installing windows defender items");
							// Trigger a quick scan
							scanRequired = true;
						}
					}

					if (result.RebootRequired)
					{
						Log.Info("Reboot required by installation");
						rebootRequired = true;
					}
				}
				else
				{
					// It was already done by this stage (bundled) so pretend it was fine
					results[update.Identity.UpdateID] = true;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error installing update");
				results[updateId] = false;
			}
			return results;
		}

		/// <summary>
		/// Stages reported to progress callbacks. GenericProgressCallbackHandle maps each stage
		/// except reboot to a flag in the progress summary.
		/// </summary>
		public enum WindowsUpdateStateEnum
		{
			search = 0, repair = 1, reboot = 2, download = 3, install = 4
		};

		#region Implementation of IDownloadProgressChangedCallback

		/// <summary>
		/// The four empty Invoke methods satisfy the Windows Update callback interfaces, so this
		/// object can be passed to BeginDownload and BeginInstall. Download and install progress
		/// are read by polling the jobs.
		/// </summary>
		public void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs)
		{
		}

		#endregion

		#region Implementation of IInstallationProgressChangedCallback

		public void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs)
		{
		}

		#endregion

		#region Implementation of IDownloadCompletedCallback

		public void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs)
		{
		}

		#endregion

		#region Implementation of IInstallationCompletedCallback

		public void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs)
		{
		}

		#endregion
	}
}
