using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// IPv4 setup of the main network adapter (api/ServerObject/getdhcporstatic, setdhcporstatic).
    /// </summary>
    public class DhcpOrStaticDto
    {
        public bool Dhcp { get; set; }

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string Gateway { get; set; }

        public string Dns1 { get; set; }

        public string Dns2 { get; set; }
    }

    public class NetworkConfigurationDto
    {
        public string Profile { get; set; }
    }

    public class SetNetworkEAPUserDataDto
    {
        public string Profile { get; set; }

        public string Xml { get; set; }
    }

    public class ConnectToWifiProfileDto
    {
        public string Profile { get; set; }
    }

    /// <summary>
    /// The visible Wi-Fi networks, one dictionary of facts per network.
    /// </summary>
    public class AvailableWifiNetworksDto
    {
        public List<Dictionary<string, string>> Networks { get; set; }
    }

    public class PlaySoundDto
    {
        public string Path { get; set; }
    }

    public class RunScriptDto
    {
        public string Script { get; set; }

        public int Timeout { get; set; }
    }

    public class RunScriptResponseDto
    {
        public string Result { get; set; }

        public string Error { get; set; }
    }

    /// <summary>
    /// The simulator's custom settings read from the baseboard (age, skinTone, isMale...).
    /// </summary>
    public class SimulatorCustomSettingsDto
    {
        public Dictionary<string, string> Map { get; set; }
    }

    /// <summary>
    /// Answer of the api/upload endpoints: on failure the reason's name in error and a readable message;
    /// otherwise only message (e.g. where the file was stored).
    /// </summary>
    public class UploadResultDto
    {
        /// <summary>Name of the FileUploadFailure or PayloadVerificationFailure; null when none.</summary>
        public string error { get; set; }

        public string message { get; set; }

        public static UploadResultDto FromFileUploadStatus(FileUploadFailure failure)
        {
            string message;
            switch (failure)
            {
                case FileUploadFailure.NoFilesAttached:
                    message = "No files attached";
                    break;
                case FileUploadFailure.TooManyFiles:
                    message = "Multiple files attached";
                    break;
                case FileUploadFailure.NotEnoughSpace:
                    message = "Insufficient space to store file";
                    break;
                case FileUploadFailure.Exception:
                    message = "Error while uploading file";
                    break;
                case FileUploadFailure.AnotherActionInProgress:
                    message = "Another action is in progress for this package";
                    break;
                case FileUploadFailure.ManifestFileMissing:
                    message = "The manifest must be uploaded before the payload";
                    break;
                case FileUploadFailure.InvalidVersion:
                    message = "The package version is not allowed";
                    break;
                default:
                    message = failure.ToString();
                    break;
            }
            return new UploadResultDto { error = failure.ToString(), message = message };
        }

        public static UploadResultDto FromPayloadVerificationStatus(PayloadVerificationFailure failure)
        {
            string message;
            switch (failure)
            {
                case PayloadVerificationFailure.Signature:
                    message = "The payload is not trusted";
                    break;
                case PayloadVerificationFailure.Size:
                    message = "The payload size differs from the manifest";
                    break;
                case PayloadVerificationFailure.MD5:
                    message = "The payload MD5 differs from the manifest";
                    break;
                default:
                    message = failure.ToString();
                    break;
            }
            return new UploadResultDto { error = failure.ToString(), message = message };
        }

        public static UploadResultDto FromMessage(string message)
        {
            return new UploadResultDto { message = message };
        }
    }
}
