using System.Text.Json;

namespace RenviRex.Licensing;

internal static class LicenseCrypto
{
    // Web defaults: camelCase names, read case-insensitively.
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
