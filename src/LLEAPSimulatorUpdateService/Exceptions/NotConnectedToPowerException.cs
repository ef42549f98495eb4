/*
 * Defines an exception type that carries no message, with only a parameterless constructor.
 */
using System;

namespace LLEAPSimulatorUpdateService.Exceptions
{
    public class NotConnectedToPowerException : Exception
    {
        public NotConnectedToPowerException()
        {

        }
    }
}
