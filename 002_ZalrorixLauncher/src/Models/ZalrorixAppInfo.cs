/*
 * Holds app identity and endpoint settings and persists them as one text file. Write joins the
 * non-blank fields as "key=value" entries separated by commas, encrypts the result with
 * AesEncryption and stores it as Base64. Read reverses this: it decodes, decrypts, splits the
 * entries and assigns each recognised key. A missing file leaves the current values untouched.
 * Fields absent from the file keep their initial values: empty strings, and "0" for BuildId.
 */
using Zalrorix.Launcher.Utilities;

namespace Zalrorix.Launcher.Models;

public class ZalrorixAppInfo {
    public string AppRegion { get; set; } = string.Empty;

    public string AppEnv { get; set; } = string.Empty;

    public string AppClientVersion { get; set; } = string.Empty;

    public string GmUrl { get; set; } = string.Empty;

    public string FeedbackUrl { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;

    public string Cps { get; set; } = string.Empty;

    /// <summary>
    /// "0" is not blank, so Write always emits a build_id entry unless the value was cleared.
    /// </summary>
    public string BuildId { get; set; } = "0";

    private const string AppInfoKeyRegion = "region";
    private const string AppInfoKeyEnv = "env";
    private const string AppInfoKeyVersion = "client_version";
    private const string AppInfoKeyConfigUrl = "config_url";
    private const string AppInfoKeyFeedbackUrl = "feedback_url";
    private const string AppInfoKeyChannel = "channel";
    private const string AppInfoKeyCps = "cps";
    private const string AppInfoKeyBuildId = "build_id";

    /// <summary>
    /// Strips only spaces, CR and LF at both ends; tabs and inner spaces are kept.
    /// </summary>
    private string FixStringContent(string content) {
        return content.Trim(' ', '\n', '\r');
    }

    /// <summary>
    /// Overwrites the file at path with the encrypted info as Base64 text, the form Read expects.
    /// </summary>
    public void Write(string path) {
        List<string> list = [];
        List<(string Key, string Content)> configs = [
            (AppInfoKeyRegion, AppRegion),
            (AppInfoKeyEnv, AppEnv),
            (AppInfoKeyVersion, AppClientVersion),
            (AppInfoKeyConfigUrl, GmUrl),
            (AppInfoKeyFeedbackUrl, FeedbackUrl),
            (AppInfoKeyChannel, Channel),
            (AppInfoKeyCps, Cps),
            (AppInfoKeyBuildId, BuildId)
        ];
        foreach ((string key, string content) in configs) {
            // Blank values produce no entry. For example, an empty Cps writes no "cps=" pair, and
            // a later Read leaves Cps at whatever it held.
            if (!string.IsNullOrWhiteSpace(content)) {
                // Values must not contain ',', since Read splits entries on it.
                list.Add(key + "=" + content);
            }
        }
        
        // The file is fully overwritten. Base64 keeps the encrypted bytes storable as text.
        byte[] bytes = AesEncryption.Encrypt(string.Join(',', list));
        File.WriteAllText(path, Convert.ToBase64String(bytes));
    }

    public void Read(string path) {
        if (!File.Exists(path)) {
            return;
        }

        // Base64 and decryption errors are not caught here and propagate to the caller.
        string[] infoContent = AesEncryption.Decrypt(Convert.FromBase64String(File.ReadAllText(path))).Split(',');
        foreach (string s in infoContent) {
            // The split count of 2 keeps later '=' characters in the value, so "config_url=a?b=c"
            // yields "a?b=c".
            string[] valuePair = s.Split("=", 2);
            string fixedKey = FixStringContent(valuePair[0]);
            string fixedContent = FixStringContent(valuePair[1]);
            // Unrecognised keys match no case and are ignored. A repeated key overwrites the
            // earlier value.
            switch (fixedKey) {
                case AppInfoKeyRegion: {
                    AppRegion = fixedContent;
                    continue;
                }
                case AppInfoKeyEnv: {
                    AppEnv = fixedContent;
                    continue;
                }
                case AppInfoKeyVersion: {
                    AppClientVersion = fixedContent;
                    continue;
                }
                case AppInfoKeyConfigUrl: {
                    GmUrl = fixedContent;
                    continue;
                }
                case AppInfoKeyFeedbackUrl: {
                    FeedbackUrl = fixedContent;
                    continue;
                }
                case AppInfoKeyChannel: {
                    Channel = fixedContent;
                    continue;
                }
                case AppInfoKeyCps: {
                    Cps = fixedContent;
                    continue;
                }
                case AppInfoKeyBuildId: {
                    BuildId = fixedContent;
                    // break leaves only the switch; nothing follows it in the loop, so it acts the
                    // same as the continue used in the other cases.
                    break;
                }
            }
        }
    }
}
