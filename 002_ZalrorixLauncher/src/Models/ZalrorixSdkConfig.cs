/*
 * SDK and channel settings stored as flat JSON with snake_case keys. The static Read deserializes
 * a file into a new instance, or returns null when the file does not exist. Save writes the
 * instance back, leaving out null properties. Keys missing from the file leave properties at null,
 * false or 0.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class ZalrorixSdkConfig {
    [JsonProperty("app_id")]
    public string AppId { get; set; }

    [JsonProperty("channel_app_id")]
    public string ChannelAppId { get; set; }

    [JsonProperty("channel_app_key")]
    public string ChannelAppKey { get; set; }

    [JsonProperty("channel_merchant_id")]
    public string ChannelMerchantId { get; set; }

    [JsonProperty("sdk_channel")]
    public string SdkChannel { get; set; }

    [JsonProperty("source_channel")]
    public string SourceChannel { get; set; }

    [JsonProperty("channel")]
    public string Channel { get; set; }

    [JsonProperty("ad_position")]
    public string AdPosition { get; set; }

    [JsonProperty("app_name")]
    public string AppName { get; set; }

    [JsonProperty("is_over_sea")]
    public bool IsOverSea { get; set; }

    [JsonProperty("ta_app_id")]
    public string TaAppId { get; set; }

    [JsonProperty("ta_server_url")]
    public string TaServerUrl { get; set; }

    [JsonProperty("renriza_time_zone")]
    public string RenrizaTimeZone { get; set; }

    [JsonProperty("is_log_debug")]
    public bool IsLogDebug { get; set; }

    [JsonProperty("is_dev")]
    public bool IsDev { get; set; }

    [JsonProperty("enable_guest")]
    public bool EnableGuest { get; set; }

    /// <summary>
    /// A numeric flag, unlike the boolean switches around it, so the JSON value is expected to be a
    /// number.
    /// </summary>
    [JsonProperty("is_close_register")]
    public int IsCloseRegister { get; set; }

    [JsonProperty("enable_password_login")]
    public bool EnablePasswordLogin { get; set; }

    [JsonProperty("cps")] public string Cps { get; set; }

    [JsonProperty("bili_game_id")]
    public string BiliGameId { get; set; }

    [JsonProperty("bili_app_key")]
    public string BiliAppKey { get; set; }

    [JsonProperty("bili_merchant_id")]
    public string BiliMerchantId { get; set; }

    [JsonProperty("bili_server_id")]
    public string BiliServerId { get; set; }

    [JsonProperty("tap_client_id")]
    public string TapClientId { get; set; }

    [JsonProperty("tap_client_token")]
    public string TapClientToken { get; set; }

    [JsonProperty("tap_client_public_key")]
    public string TapClientPublicKey { get; set; }

    public static ZalrorixSdkConfig Read(string path) {
        if (File.Exists(path)) {
            string content = File.ReadAllText(path);
            // Malformed JSON makes Newtonsoft throw, and the exception is not caught here.
            return JsonConvert.DeserializeObject<ZalrorixSdkConfig>(content);
        }

        // Callers must handle null for a missing file.
        return null;
    }

    public void Save(string path) {
        // Only null strings are omitted. Booleans and ints are always written, false and 0
        // included, and omitted strings read back as null anyway.
        var settings = new JsonSerializerSettings {
            NullValueHandling = NullValueHandling.Ignore
        };
        // Replaces the whole file with unindented JSON on a single line.
        File.WriteAllText(path, JsonConvert.SerializeObject(this, settings));
    }
}
