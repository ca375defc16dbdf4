// Stand-in for the Steamworks SDK's Workshop (UGC) calls, used for local runs and tests. Items live in the depot
// <Steam folder>/depot/workshop/<appid>/<id>/ (item.json with "title" and "timeupdated", plus the mod's files); a
// download copies that folder into <library>/steamapps/workshop/content/<appid>/<id>/ and records the item in
// <library>/steamapps/workshop/appworkshop_<appid>.acf, as Steam does.
using System.Text.Json;
using ValveKeyValue;

namespace Steamworks;

/// <summary>What Steam reports about a Workshop item.</summary>
public sealed record WorkshopItem(ulong Id, string Title, long SizeBytes, long TimeUpdated);

/// <summary>Workshop item details and downloads.</summary>
public static class SteamUGC
{
    private const string ItemFile = "item.json";

    /// <summary>
    /// The item's title, size (its files without item.json) and last update time, or null when the depot of the
    /// Steam folder <paramref name="steamPath"/> does not hold it.
    /// </summary>
    public static WorkshopItem? GetItem(string steamPath, uint appId, ulong itemId)
    {
        var folder = DepotFolder(steamPath, appId, itemId);
        var itemFile = Path.Combine(folder, ItemFile);
        if (!File.Exists(itemFile))
        {
            return null;
        }

        using var json = JsonDocument.Parse(File.ReadAllText(itemFile));
        var root = json.RootElement;
        return new WorkshopItem(
            itemId,
            root.GetProperty("title").GetString() ?? itemId.ToString(),
            ItemFiles(folder).Sum(f => f.Length),
            root.GetProperty("timeupdated").GetInt64());
    }

    /// <summary>
    /// Copies the item into the Workshop content folder of <paramref name="libraryPath"/>, replacing an older copy,
    /// calls <paramref name="onProgress"/> with the fraction of bytes copied (0 to 1) after each file, and records
    /// its size and timeupdated in appworkshop_&lt;appid&gt;.acf. Throws when the item is not in the depot.
    /// </summary>
    public static async Task DownloadAsync(string steamPath, uint appId, ulong itemId, string libraryPath,
        Action<double>? onProgress, CancellationToken ct)
    {
        var item = GetItem(steamPath, appId, itemId)
            ?? throw new InvalidOperationException($"Workshop item {itemId} is not available.");
        var source = DepotFolder(steamPath, appId, itemId);
        var workshop = Path.Combine(libraryPath, "steamapps", "workshop");
        var target = Path.Combine(workshop, "content", appId.ToString(), itemId.ToString());
        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
        }

        long copied = 0;
        onProgress?.Invoke(0);
        foreach (var file in ItemFiles(source))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var input = file.OpenRead())
            await using (var output = File.Create(destination))
            {
                await input.CopyToAsync(output, ct);
            }

            copied += file.Length;
            onProgress?.Invoke(item.SizeBytes == 0 ? 1 : (double)copied / item.SizeBytes);
        }

        Directory.CreateDirectory(target);
        RecordInstalled(workshop, appId, item);
        onProgress?.Invoke(1);
    }

    private static void RecordInstalled(string workshop, uint appId, WorkshopItem item)
    {
        var kv = KVSerializer.Create(KVSerializationFormat.KeyValues1Text);
        var acf = Path.Combine(workshop, $"appworkshop_{appId}.acf");
        KVObject doc;
        if (File.Exists(acf))
        {
            using var stream = File.OpenRead(acf);
            doc = kv.Deserialize(stream);
        }
        else
        {
            doc = new KVObject("AppWorkshop", [new KVObject("appid", (long)appId)]);
        }

        var installed = doc.Children.FirstOrDefault(c => c.Name == "WorkshopItemsInstalled");
        if (installed is null)
        {
            installed = new KVObject("WorkshopItemsInstalled", Array.Empty<KVObject>());
            doc.Add(installed);
        }

        var id = item.Id.ToString();
        installed[id] = new KVObject(id, [
            new KVObject("size", item.SizeBytes),
            new KVObject("timeupdated", item.TimeUpdated)]).Value;
        using var output = File.Create(acf);
        kv.Serialize(output, doc);
    }

    private static string DepotFolder(string steamPath, uint appId, ulong itemId) =>
        Path.Combine(steamPath, "depot", "workshop", appId.ToString(), itemId.ToString());

    private static IEnumerable<FileInfo> ItemFiles(string folder) =>
        new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => Path.GetRelativePath(folder, f.FullName) != ItemFile)
            .OrderBy(f => f.FullName, StringComparer.Ordinal);
}
