using System;
using Lleap.Common.Abstractions;
using Lleap.Simulator.Update.Common;
using OtpNet;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// Checks the time-based one-time codes (RFC 6238) that LLEAP sends in X-TOTP-Code. The shared secret (base32)
    /// is provisioned on the simulator, in the registry value TotpSecret of Software\Zalrevel Medical\SimMan3G;
    /// without it every code is refused.
    /// </summary>
    public static class TotpServiceStatic
    {
        private const string SimulatorKey = "Software\\Zalrevel Medical\\SimMan3G";

        public static bool ValidateTOTP(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;
            try
            {
                string secret;
                using (IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(SimulatorKey, false))
                {
                    secret = key?.GetValue("TotpSecret", null) as string;
                }
                if (string.IsNullOrEmpty(secret))
                {
                    Log.Error("No TOTP secret is provisioned");
                    return false;
                }
                var totp = new Totp(Base32Encoding.ToBytes(secret));
                return totp.VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TOTP validation failed");
                return false;
            }
        }
    }
}
