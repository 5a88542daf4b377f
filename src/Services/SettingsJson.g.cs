namespace Obronix.Insider.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Obronix.Insider.Services.Settings))]
    internal partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
