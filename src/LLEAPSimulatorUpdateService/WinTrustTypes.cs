/*
 * Enumerations whose names and numeric values follow the fields of the Windows WinVerifyTrust data
 * structure: memory allocation, revocation checking, state handling, provider options, UI context,
 * UI choice and which union member is filled.
 */
namespace LLEAPSimulatorUpdateService
{
    internal enum AllocMethod
    {
        HGlobal = 0,
        CoTaskMem = 1
    }

    internal enum RevocationCheckFlags
    {
        None = 0,
        WholeChain = 1
    }

    internal enum StateAction
    {
        Ignore = 0,
        Verify = 1,
        Close = 2,
        AutoCache = 3,
        AutoCacheFlush = 4
    }

    /// <summary>
    /// Each member is a distinct bit, so several provider options can be combined with bitwise OR
    /// into one value.
    /// </summary>
    internal enum TrustProviderFlags
    {
        UseIE4Trust = 0x001,
        NoIE4Chain = 0x002,
        NoPolicyUsage = 0x004,
        RevocationCheckNone = 0x010,
        RevocationCheckEndCert = 0x020,
        RevocationCheckChain = 0x040,
        RecovationCheckChainExcludeRoot = 0x080,
        Safer = 0x100,
        HashOnly = 0x200,
        UseDefaultOSVerCheck = 0x400,
        LifetimeSigning = 0x800
    }

    internal enum UIContext
    {
        Execute = 0,
        Install = 1
    }

    internal enum UiChoice
    {
        All = 1,
        NoUI = 2,
        NoBad = 3,
        NoGood = 4
    }

    internal enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5
    }
}
