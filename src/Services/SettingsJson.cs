using System.Text.Json.Serialization;

namespace Obronix.Insider.Services;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Settings))]
internal partial class SettingsJson : JsonSerializerContext
{
}
