using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraveNor;

/// <summary>
/// The pages' licence channel on Windows: the file the page stores its licence state in, the device
/// identity, links to the site opened in the real browser, and licence calls forwarded to the site.
/// </summary>
internal static class Licence
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public static string Mode = "";
    private static string Dir => WebWindow.Data;
    private static string File => Path.Combine(Dir, "licence.json");

    /// <summary>One message from the page. load/save is file persistence, device hands back the device
    /// identity, open hands a valnovik.app link to the real browser, mode records how the page is running,
    /// post forwards a licence call. Anything else comes back null.</summary>
    public static async Task<JsonNode?> Handle(JsonObject m) => m["op"]?.GetValue<string>() switch
    {
        "load" => Load(),
        "save" => Save(m["value"]),
        "device" => Device(),
        "open" => Open(m["url"]?.GetValue<string>()),
        "mode" => SetMode(m["mode"]?.GetValue<string>()),
        "post" => await Post(m["path"]?.GetValue<string>() ?? "", m["body"]),
        _ => null,
    };

    private static JsonNode? Load()
    {
        try { return System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) : null; } catch (Exception) { return null; }
    }

    private static JsonNode? Save(JsonNode? value)
    {
        // A null value is written as the text "null", which Load parses back to null.
        try { Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(File, value?.ToJsonString() ?? "null"); return true; } catch (Exception) { return false; }
    }

    private static JsonNode SetMode(string? mode)
    {
        Mode = mode ?? "";
        return true;
    }

    /// <summary>A stable identity for this machine: a hash of the Windows machine GUID, never the GUID
    /// itself.</summary>
    private static JsonObject Device()
    {
        string guid = "";
        try
        {
            // The 64-bit view is used so that a 32-bit process reads the same key as a 64-bit one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                                  .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception) { }
        // Without a readable machine GUID, the machine name stands in, so the id changes whenever
        // the machine is renamed.
        if (guid.Length == 0) guid = "no-guid-" + Environment.MachineName;
        // The prefix is hashed along with the GUID, so the id matches no plain hash of the machine
        // GUID; the result is 64 lowercase hex characters, of which the first 32 are sent.
        string id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("valnovik-device:" + guid))).ToLowerInvariant();

        bool test = false;
        return new JsonObject { ["id"] = "win-" + id[..32], ["name"] = Environment.MachineName, ["test"] = test };
    }

    /// <summary>Hands a page address to the real browser. The OS decides what opens it - nothing here.</summary>
    private static bool Open(string? url)
    {
        url ??= "";
        // The ordinal prefix check includes the trailing slash, so a host that merely begins with
        // that name is refused.
        if (!url.StartsWith("https://valnovik.app/", StringComparison.Ordinal)) return false;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        return true;
    }

    /// <summary>Sends one licence request to the site. The page supplies the path and the body; the host
    /// supplies the origin - there is no other host this can reach, whatever the path says.</summary>
    private static async Task<JsonObject> Post(string path, JsonNode? body)
    {
        // Only paths under /api/licence/ with no ".." are sent; refusals and network failures both
        // report status 0.
        if (!path.StartsWith("/api/licence/", StringComparison.Ordinal) || path.Contains("..")) return new() { ["status"] = 0 };
        try
        {
            // The origin is fixed here, so the page chooses only the path on the same host.
            using var req = new HttpRequestMessage(HttpMethod.Post, Program.Origin("https://valnovik.app") + path);
            req.Content = new StringContent(body?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd("ALRAVIO/" + Program.Product.Version + " (Windows; VALNOVIK)");
            using var res = await Http.SendAsync(req);
            string text = await res.Content.ReadAsStringAsync();
            JsonNode? j = null;
            // A reply that is not JSON still returns its status code, with the body left as null.
            try { j = JsonNode.Parse(text); } catch (Exception) { }
            return new() { ["status"] = (int)res.StatusCode, ["body"] = j };
        }
        catch (Exception) { return new() { ["status"] = 0 }; }   // no reply - the page shows its own offline wording
    }
}
