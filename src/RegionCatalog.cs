/*
 * Defines the fixed set of regions a user can choose and checks a chosen subset and starting
 * region against that set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalviDex;

public sealed record RegionDefinition(string Id, string Name, string Label, string Endpoint)
{
    public override string ToString() => Label;
}

public static class RegionCatalog
{
    public const string DefaultId = "us";

    /// <summary>
    /// Catalog order matters: Validate returns ids in this order, so Merge appends regions and
    /// Refresh rebuilds them in this order too.
    /// </summary>
    public static readonly RegionDefinition[] All =
    [
        new("us", "RalviDex", "RalviDex · Principal", "https://primary.regions.example"),
        new("mx", "HispanoMX", "Hispano MX (Free) · Querétaro", "https://north.regions.example"),
        new("vrg", "RalviDex-ALT", "RalviDex ALT (Free) · Virginia", "https://east.regions.example"),
    ];

    public static RegionDefinition Get(string id) =>
        All.SingleOrDefault(region => region.Id == id) ?? throw new ArgumentException("Región desconocida.");

    /// <summary>
    /// Drops duplicate ids and returns the rest in catalog order. For example, ids
    /// ["vrg","us","us"] with selected "us" gives ["us","vrg"]. It throws when the set is empty,
    /// holds an unknown id, or lacks the selected id.
    /// </summary>
    public static string[] Validate(IEnumerable<string> ids, string selected)
    {
        var values = ids.Distinct(StringComparer.Ordinal).ToArray();
        if (values.Length == 0 ||
            values.Any(id => !All.Any(region => region.Id == id)) ||
            !values.Contains(selected, StringComparer.Ordinal))
            throw new ArgumentException("Marca al menos una región y elige una de ellas como región inicial.");
        return All.Where(region => values.Contains(region.Id, StringComparer.Ordinal)).Select(region => region.Id).ToArray();
    }
}
