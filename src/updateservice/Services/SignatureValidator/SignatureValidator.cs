using System;

namespace LLEAPSimulatorUpdateService.Services.SignatureValidator
{
    /// <summary>
    /// Checks the signature that each trusted certificate entry of App.config carries.
    /// </summary>
    public static class SignatureValidator
    {
        public static bool ValidateSignature(string signed)
        {
            throw new NotImplementedException("Comes with the [packages] issue");
        }

        public static string GetStringWithoutSignature(string signed)
        {
            throw new NotImplementedException("Comes with the [packages] issue");
        }
    }
}
