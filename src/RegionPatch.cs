/*
 * Edits the game's region JSON to add or strip this catalog's regions, recognising a region as
 * ours when one of its servers has an "Ip" equal to a catalog endpoint. Published starts from an
 * embedded regionInfo.json, and Refresh can swap its catalog entries for a downloaded, validated
 * copy. Merge and Remove build new documents from the file's contents and Published, without
 * changing their input. Write ties these together: it checks the file name, builds the merged or
 * stripped document, keeps a timestamped backup, replaces the file through a temporary file, and,
 * after a merge, rereads the file to confirm the current region, restoring the backup on mismatch.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalviDex;

public static class RegionPatch
{
    public const string Endpoint = "https://primary.regions.example";

    /// <summary>
    /// Shared mutable state read by CustomFor, Merge and Refresh. It is loaded from the embedded
    /// resource when the class is first used.
    /// </summary>
    public static JsonObject Published = JsonNode.Parse(
        typeof(RegionPatch).Assembly.GetManifestResourceStream("regionInfo.json")!)!.AsObject();

    public static JsonObject Custom => CustomFor(RegionCatalog.DefaultId);

    public static JsonObject CustomFor(string id)
    {
        // Single throws unless exactly one published region has a server at that id's endpoint.
        // Get throws first for an unknown id.
        return Published["Regions"]!.AsArray().Single(r => Matches(r, RegionCatalog.Get(id).Endpoint))!.AsObject();
    }

    public static string Name => Custom["Name"]!.GetValue<string>();

    public static void Refresh()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The response is capped twice: by the client buffer limit and by the length check below.
        client.MaxResponseContentBufferSize = 32768;
        var text = client.GetStringAsync((Environment.GetEnvironmentVariable("RALVIDEX_ENDPOINT") ?? Endpoint) + "/regions/all/regionInfo.json").GetAwaiter().GetResult();
        if (text.Length > 32768) throw new InvalidDataException("La configuración recibida es demasiado grande.");
        var data = JsonNode.Parse(text)!.AsObject();
        // Validation runs before rebuilding, so each Single call below finds exactly one match.
        ValidatePublished(data);

        // Builds a clone and swaps the reference last, so a failure part way leaves Published
        // unchanged. The clone keeps the published non-catalog regions and takes every catalog
        // region from the download.
        var next = Published.DeepClone().AsObject();
        var regions = new JsonArray();
        foreach (var region in next["Regions"]!.AsArray().Where(r => !IsOurs(r!))) regions.Add(region!.DeepClone());
        foreach (var definition in RegionCatalog.All)
            regions.Add(data["Regions"]!.AsArray().Single(r => Matches(r, definition.Endpoint))!.DeepClone());
        next["Regions"] = regions;
        Published = next;
    }

    public static void ValidatePublished(JsonObject data)
    {
        // Each catalog endpoint must match exactly one region. That region needs exactly one
        // server on port 443 with UseDtls false, and a name of 1–40 letters, digits, underscores
        // or hyphens. A Port or UseDtls of the wrong JSON type throws from GetValue instead.
        if (data["Regions"] is not JsonArray regions) throw new InvalidDataException("Configuración de regiones no válida.");
        foreach (var region in RegionCatalog.All)
        {
            var matches = regions.Where(r => Matches(r, region.Endpoint)).ToArray();
            if (matches.Length != 1 || matches[0]?["Servers"] is not JsonArray servers || servers.Count != 1 ||
                servers[0]?["Port"]?.GetValue<int>() != 443 || servers[0]?["UseDtls"]?.GetValue<bool>() != false ||
                !Regex.IsMatch(matches[0]?["Name"]?.GetValue<string>() ?? "", "^[A-Za-z0-9_-]{1,40}$"))
                throw new InvalidDataException("Configuración no válida para " + region.Label);
        }
    }

    private static bool Matches(JsonNode? region, string endpoint) =>
        region?["Servers"] is JsonArray servers && servers.Any(server => server?["Ip"]?.GetValue<string>() == endpoint);

    public static bool IsOurs(JsonNode region) => RegionCatalog.All.Any(definition => Matches(region, definition.Endpoint));

    public static JsonObject Merge(JsonObject data) => Merge(data, [RegionCatalog.DefaultId], RegionCatalog.DefaultId);

    /// <summary>
    /// Output order is: published non-catalog regions whose TranslateName the file lacks, then the
    /// file's own non-catalog regions, then the selected catalog regions. Existing catalog entries
    /// are dropped first, so repeated merges don't duplicate them. For example, with 3 kept regions
    /// and selected ["us","vrg"] and selectedId "vrg", us lands at index 3, vrg at 4, and
    /// CurrentRegionIdx becomes 4.
    /// </summary>
    public static JsonObject Merge(JsonObject data, IEnumerable<string> selectedIds, string selectedId)
    {
        var selected = RegionCatalog.Validate(selectedIds, selectedId);
        if (data["Regions"] is not JsonArray regionArray) throw new InvalidDataException("El archivo no contiene regiones de Among Us. No se ha modificado.");
        var modified = data.DeepClone().AsObject();
        var regions = new JsonArray();
        foreach (var official in Published["Regions"]!.AsArray().Where(r => !IsOurs(r!)))
            if (!regionArray.Any(r => r?["TranslateName"]?.GetValue<int>() == official!["TranslateName"]!.GetValue<int>()))
                regions.Add(official!.DeepClone());
        foreach (var region in regionArray.Where(r => !IsOurs(r!))) regions.Add(region?.DeepClone());
        foreach (var id in selected)
        {
            if (id == selectedId) modified["CurrentRegionIdx"] = regions.Count;
            regions.Add(CustomFor(id).DeepClone());
        }
        modified["Regions"] = regions;
        return modified;
    }

    public static JsonObject Remove(JsonObject data)
    {
        if (data["Regions"] is not JsonArray sourceRegions) throw new InvalidDataException("Archivo de regiones no válido.");
        // A missing CurrentRegionIdx counts as 0.
        var selected = data["CurrentRegionIdx"]?.GetValue<int>() ?? 0;
        var modified = data.DeepClone().AsObject();
        var regions = new JsonArray();
        var currentRegion = 0;
        // Remaps the current index past removed entries. For example, [A, ours, B] with index 2
        // gives [A, B] with index 1. If the current region was ours, the index falls back to 0.
        for (var i = 0; i < sourceRegions.Count; i++)
        {
            if (IsOurs(sourceRegions[i]!)) continue;
            if (i == selected) currentRegion = regions.Count;
            regions.Add(sourceRegions[i]?.DeepClone());
        }
        modified["Regions"] = regions;
        modified["CurrentRegionIdx"] = currentRegion;
        return modified;
    }

    public static void AssertGameClosed()
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (Regex.IsMatch(process.ProcessName, "^Among[ ]?Us(?:\\.exe)?$", RegexOptions.IgnoreCase))
                        throw new InvalidOperationException("Cierra Among Us antes de instalar, reparar o desinstalar la conexión.");
                }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
    }

    public static string Write(string path, bool remove = false) => Write(path, [RegionCatalog.DefaultId], RegionCatalog.DefaultId, remove);

    public static string Write(string path, IEnumerable<string> selectedIds, string selectedId, bool remove = false)
    {
        if (!string.Equals(Path.GetFileName(path), "regionInfo.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Selecciona regionInfo.json de Among Us.");
        var data = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? throw new InvalidDataException("Archivo vacío o no válido.");
        var modified = remove ? Remove(data) : Merge(data, selectedIds, selectedId);
        // The UTC timestamp reaches sub-millisecond precision. File.Copy without overwrite throws
        // if that name already exists.
        var backup = path + ".ralvidex-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".bak";
        File.Copy(path, backup);
        // The temporary file sits beside the target, then replaces it in one move. The finally
        // block deletes the temporary file only if the move did not happen.
        var temp = path + ".ralvidex-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, modified.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        var check = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // Only merges are verified: the reread CurrentRegionIdx must point at a region served by
        // the selected endpoint, or the backup is copied back.
        if (!remove && !Matches(check["Regions"]![check["CurrentRegionIdx"]!.GetValue<int>()], RegionCatalog.Get(selectedId).Endpoint))
        {
            File.Copy(backup, path, true);
            throw new IOException("No se pudo verificar la región. Se restauró el respaldo.");
        }
        return backup;
    }
}
