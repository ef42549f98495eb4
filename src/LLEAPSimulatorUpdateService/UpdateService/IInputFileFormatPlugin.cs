/*
 * Describes a plugin that opens files of one extension as NAudio WaveStreams.
 */
using NAudio.Wave;

namespace LLEAPSimulatorUpdateService.UpdateService {
    public interface IInputFileFormatPlugin {
        string Name { get; }
        string Extension { get; }

        WaveStream CreateWaveStream(string fileName);
    }
}
