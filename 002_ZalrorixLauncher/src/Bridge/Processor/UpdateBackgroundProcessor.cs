/*
 * Fetches the requested URL and caches the response body as the launcher background image, then
 * answers the bridge call. A failed request, an error status or a failed file write is logged and
 * answered with a failure reply, and the method returns null.
 */
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Models;
using Zalrorix.Launcher.Utilities;
using RestSharp;

namespace Zalrorix.Launcher.Bridge.Processor;

[ProtocolProcessor("update_background_url")]
public class UpdateBackgroundProcessor(string name) : ProtocolProcessor<UpdateBackgroundProcessor, UrlRequest>(name) {
    public override async Task<object?> OnExecute(UrlRequest data) {
        try {
            var url = data.Url;
            using var client = new RestClient();
            var response = await client.ExecuteAsync(new RestRequest(url));
            // An error status fails the request instead of caching the error page.
            response.ThrowIfError();
            var bytes = response.RawBytes;
            // A response with no body skips the write and leaves any earlier cached image in
            // place, but it is still answered as a success.
            if (bytes != null) {
                // Overwrites the whole file at the cache path, so a later call replaces the
                // previous background.
                await File.WriteAllBytesAsync(PathUtilities.BackgroundCachePath, bytes);
            }
        }
        catch (Exception e) {
            Logger.LogError(e.Message);
            await ReturnFailure();
            return null;
        }
        await ReturnSuccess();
        return base.OnExecute(data);
    }
}
