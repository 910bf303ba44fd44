/*
 * Contract for a named handler that is initialised, then executes string payloads asynchronously.
 */
using System.Threading.Tasks;

namespace Zalrorix.Launcher.Bridge.Protocol;

public interface IProtocolProcessor
{
    string Name { get; }
    void OnInit();
    
    Task<object> OnExecute(string data);
}
