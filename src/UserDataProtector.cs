using System.Security.Cryptography;

namespace OpenSteps.Capture;

/// <summary>Protects data for the current Windows user with DPAPI.</summary>
static class UserDataProtector
{
    public static byte[] Transform(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
