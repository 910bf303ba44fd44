/*
 * Sends log files to a remote endpoint as one multipart POST, combining files read from disk with
 * optional in-memory buffers, and returns the parsed JSON reply.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalrorix.Launcher.Models;
using Newtonsoft.Json;
using RestSharp;

namespace Zalrorix.Launcher.APIs;

public static class GMApi
{
    public static string BaseUrl { get; set; } = "https://api.example";

    public static async Task<UploadLmlogRes> UploadLmlog(string deviceId, IEnumerable<string> filePaths , IEnumerable<(string fileName,byte[] data)> inMemoryFiles = null)
    {
        using var client = new RestClient(BaseUrl);
        
        var request = new RestRequest("/upload/lmlog", Method.Post);
        request.AddParameter("device_id", deviceId);
        // Every file, from disk or memory, is added under the same form field name, so the server
        // receives them as one repeated field.
        foreach (var path in filePaths)
        {
            request.AddFile("file", path);
        }
        if(inMemoryFiles!=null)
            foreach (var file in inMemoryFiles)
            {
                request.AddFile("file",file.data, file.fileName);
            }

        var response = await client.ExecuteAsync(request);
        // An empty body yields null rather than an empty result, so callers must check for null.
        if (response.Content == null)
            return null;
        return JsonConvert.DeserializeObject<UploadLmlogRes>(response.Content);
    }
}
