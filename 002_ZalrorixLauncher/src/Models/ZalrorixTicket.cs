/*
 * Maps a JSON "ticket" field to Ticket.
 */
using Newtonsoft.Json;

namespace Zalrorix.Launcher.Models;

public class ZalrorixTicket {
    [JsonProperty("ticket")]
    public string Ticket { get; set; }
}
