using System;
using System.Threading;
using Lleap.Simulator.Update.Common;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LLEAPSimulatorUpdateService.UpdateService.NetworkConfig
{
    /// <summary>
    /// Plays sound files and signal dings on the simulator's speaker.
    /// </summary>
    public static class SoundPlayer
    {
        /// <summary>
        /// Blocks until playback ends. Any error, including an unreadable file, is logged and gives
        /// false.
        /// </summary>
        public static bool PlaySound(string path)
        {
            try
            {
                Log.Info("Playing sound " + path);
                using (var reader = new AudioFileReader(path))
                {
                    Play(reader);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to play sound " + path);
                return false;
            }
        }

        public static void PlayDings(int count)
        {
            Log.Info("Playing " + count + " dings");
            for (int i = 0; i < count; i++)
            {
                // Each ding is an 880 Hz sine at half gain: 300 ms of tone, then 200 ms of
                // silence. Three dings block for about 1.5 s.
                var tone = new SignalGenerator(44100, 1) { Type = SignalGeneratorType.Sin, Frequency = 880, Gain = 0.5 };
                var ding = new OffsetSampleProvider(tone) { Take = TimeSpan.FromMilliseconds(300), LeadOut = TimeSpan.FromMilliseconds(200) };
                Play(new SampleToWaveProvider(ding));
            }
        }

        /// <summary>
        /// Polls every 50 ms and blocks the calling thread for the whole playback. The output
        /// device is released afterwards.
        /// </summary>
        private static void Play(IWaveProvider sound)
        {
            using (var output = new WaveOutEvent())
            {
                output.Init(sound);
                output.Play();
                while (output.PlaybackState == PlaybackState.Playing)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
