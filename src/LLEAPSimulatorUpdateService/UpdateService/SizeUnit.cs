/*
 * Units for expressing sizes, from bytes up to gigabytes.
 */
namespace LLEAPSimulatorUpdateService.UpdateService {
    public enum SizeUnit {
        B,
        KB,
        MB,
        GB
    }
}
