namespace LLEAPSimulatorUpdateService.Properties
{
    /// <summary>
    /// The service's text resources.
    /// </summary>
    internal static class Resources
    {
        internal static string Servicing_Error_Timeout_Or_Fail => "Servicing failed or timed out";
    }
}
