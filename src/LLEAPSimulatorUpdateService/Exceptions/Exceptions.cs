namespace LLEAPSimulatorUpdateService.Exceptions
{
	using System;

	/// <summary>
	/// Exception thrown when the simulation master not connected is to the network
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class NoInternetConnectionException : Exception
	{
	}

	/// <summary>
	/// Exception thrown when the system is configured for DHCP but no DHCP connection
	/// could be found.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class NoMainNetworkAdapterFoundException : Exception
	{ }

	/// <summary>
	/// Exception thrown when the system is downgraded to a previous SOM Image 
	/// platform version than the one that the simulator was installed with.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class DowngradeNotAllowedException : Exception
	{
	}

	/// <summary>
	/// Exception thrown when trying to run on Win7 a feature that's only available on Win10.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class OnlyAvailableOnWin10Exception : Exception
	{
	}

	/// <summary>
	/// Exception thrown when no updates are available to install.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class NoUpdatesAvailableToInstallException : Exception
	{
	}

	/// <summary>
	/// Exception thrown when the update service detects an installation already in progress.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class InstallationInProgressException : Exception
	{
	}

	/// <summary>
	/// Indicates a module is already performing a specific action and another one is attempted
	/// </summary>
	/// <seealso cref="Exception" />
	public class ModuleAlreadyPerfomingActionException : Exception
	{
		public string IDModule { get; set; }
		public string Action { get; set; }

		/// <summary>
		/// Both arguments default to empty strings, which leave blanks in the ToString text.
		/// </summary>
		public ModuleAlreadyPerfomingActionException(string module="", string action="")
		{
			IDModule = module;
			Action = action;
		}

		/// <summary>
		/// Only ToString is overridden. Message stays the base default, and this text carries no
		/// stack trace.
		/// </summary>
		public override string ToString()
		{
			return $"Exception due to Module {IDModule} already performing action: {Action}";
		}
	}

	/// <summary>
	/// Exception thrown when the system is busy applying an update and no action can
	/// be done.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class WaitingForWindowsUpdateException : Exception
	{
		/// <summary>
		/// Parameterless only, so Message is always the base default text.
		/// </summary>
		public WaitingForWindowsUpdateException() : base() { }
	}

	/// <summary>
	/// Exception thrown when a simulation is currently ongoing 
	/// and no action can be done.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class SimulationOngoingException : Exception
	{
		public SimulationOngoingException() : base() { }
	}

	/// <summary>
	/// There is no parameterless constructor, so every instance carries a caller-supplied message.
	/// </summary>
	public class NetworkConnectionException : Exception
	{
		public NetworkConnectionException(string message) : base(message)
		{
		}

		/// <summary>
		/// Keeps the original failure as InnerException so its cause and stack survive.
		/// </summary>
		public NetworkConnectionException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
