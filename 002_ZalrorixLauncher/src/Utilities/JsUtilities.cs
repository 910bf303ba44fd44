/*
 * Sends data to the page in the main window through AppRuntime.MainWindow.CallJs. Each kind of
 * report is paired with a fixed protocol name, and the payload is serialized to JSON with
 * Newtonsoft.Json.
 */
using Zalrorix.Launcher.Models;
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Utilities;

public static class JsUtilities
{
    public static async Task Eval(string protocolName, string jsonData)
    {
        await AppRuntime.MainWindow.CallJs(protocolName, jsonData);
    }

    public static async Task Eval<TModel>(string protocolName, TModel data)
    {
        await AppRuntime.MainWindow.CallJs(protocolName, JsonConvert.SerializeObject(data));
    }

    public static async Task ReportGame(GameStatusEventArg data)
    {
        await Eval("game", data);
    }

    public static async Task ReportResource(ResourceStatusEventArg data)
    {
        await Eval("game_resource", data);
    }

    public static async Task ReportPreDownloadResource(PreDownloadResourceStatusEventArg data)
    {
        await Eval("game_resource_pre_download", data);
    }

    public static async Task ReportLauncher(LauncherStatusEventArg data)
    {
        await Eval("starter", data);
    }

    public static async Task ReportError(string message)
    {
        await Eval("common_error", new CommonError() { Message = message });
    }

    public static async Task NotifyRecoverFromTray()
    {
        // An anonymous object with no members serializes to "{}", so this signal carries only its
        // protocol name.
        await Eval("starter_back", new { });
    }
}
