using System;

namespace LLEAPSimulatorUpdateService.UpdateService.NetworkConfig
{
    /// <summary>
    /// Plays sound files and signal dings on the simulator's speaker.
    /// </summary>
    public static class SoundPlayer
    {
        public static bool PlaySound(string path)
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public static void PlayDings(int count)
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }
    }
}
