using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalviDex;

/// <summary>
/// Stateless helpers. Every persistent choice lives in the JSON file at StatePath, which each
/// method re-reads rather than caching.
/// </summary>
public static class Connector
{
    /// <summary>
    /// The same scheme is registered by InstallProtocol and required by TryConnectRegion, so
    /// changing it affects both registration and link parsing.
    /// </summary>
    public const string Protocol = "ralvidex";
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Windows uses LocalApplicationData. Every other platform, macOS included, uses XDG_DATA_HOME
    /// or falls back to ~/.local/share.
    /// </summary>
    public static string Root => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviDex")
        : Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.Combine(Home, ".local", "share"), "ralvidex");
    public static string StatePath => Path.Combine(Root, "installation.json");

    /// <summary>
    /// Returns null when the state file is missing, is not valid JSON, lacks regionFile, or holds a
    /// non-string there.
    /// </summary>
    public static string? SavedFile()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(StatePath))?["regionFile"]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    public static string SavedRegion()
    {
        try
        {
            // A missing selectedRegion means the default id. Any exception, including one from
            // RegionCatalog.Get, also falls back to the default.
            return RegionCatalog.Get(JsonNode.Parse(File.ReadAllText(StatePath))?["selectedRegion"]?.GetValue<string>() ?? RegionCatalog.DefaultId).Id;
        }
        catch
        {
            return RegionCatalog.DefaultId;
        }
    }

    public static string[] SavedRegions()
    {
        try
        {
            // A missing regions array yields just the default id. A null or non-string element
            // throws and lands in the catch below.
            var regions = JsonNode.Parse(File.ReadAllText(StatePath))?["regions"]?.AsArray()
                .Select(value => value!.GetValue<string>()).ToArray() ?? new[] { RegionCatalog.DefaultId };
            return RegionCatalog.Validate(regions, SavedRegion());
        }
        catch
        {
            return new[] { RegionCatalog.DefaultId };
        }
    }

    /// <summary>
    /// Overwrites only these three keys, so regionFile, executable and gameLauncher already in the
    /// object survive.
    /// </summary>
    static void SetChoices(JsonObject state, IEnumerable<string> ids, string selected)
    {
        state["regions"] = new JsonArray(ids.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
        state["selectedRegion"] = selected;
        state["version"] = "1.1.0";
    }

    /// <summary>
    /// Returns existing candidate regionInfo.json paths as full paths, deduplicated and sorted
    /// ordinally. The saved path comes first in the search, then the native Windows location, then
    /// per-user folders inside Steam compatibility prefixes.
    /// </summary>
    public static IEnumerable<string> FindFiles()
    {
        // Case-insensitive on Windows so the same file found under two spellings is kept once.
        var found = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // Only existing files are collected; missing candidates are silently skipped.
        void add(string path) { if (File.Exists(path)) found.Add(Path.GetFullPath(path)); }
        var saved = SavedFile();
        if (saved is not null) add(saved);
        if (OperatingSystem.IsWindows()) add(Path.Combine(Home, "AppData", "LocalLow", "Innersloth", "Among Us", "regionInfo.json"));

        var steamRoots = new HashSet<string> { Path.Combine(Home, ".local", "share", "Steam"), Path.Combine(Home, ".steam", "steam"), Path.Combine(Home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"), Path.Combine(Home, "Library", "Application Support", "Steam") };
        // Iterates a snapshot because library paths are added to the set inside the loop. Only the
        // four starting roots have their libraryfolders.vdf read; added libraries are not scanned
        // for further manifests.
        foreach (var root in steamRoots.ToArray())
        {
            var manifest = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            // Captures the value after each "path" key. Doubled backslashes in the manifest are
            // collapsed, so a stored C:\\Games becomes C:\Games.
            if (File.Exists(manifest)) foreach (Match match in Regex.Matches(File.ReadAllText(manifest), "\"path\"\\s*\"([^\"]+)\"")) steamRoots.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
        }
        foreach (var steam in steamRoots)
        {
            var proton = Path.Combine(steam, "steamapps", "compatdata", "945360", "pfx", "drive_c", "users");
            if (Directory.Exists(proton)) foreach (var user in Directory.EnumerateDirectories(proton)) add(Path.Combine(user, "AppData", "LocalLow", "Innersloth", "Among Us", "regionInfo.json"));
        }
        return found.OrderBy(p => p, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Runs a program without a shell and passes each argument separately. It throws IOException if
    /// the process cannot start, runs longer than 15000 ms, or exits with a nonzero code.
    /// </summary>
    static void Exec(string file, params string[] args)
    {
        var p = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) p.ArgumentList.Add(arg);
        using var process = Process.Start(p) ?? throw new IOException("No se pudo ejecutar " + file);
        if (!process.WaitForExit(15000)) throw new IOException("La operación tardó demasiado: " + file);
        if (process.ExitCode != 0) throw new IOException("La operación no se completó: " + file);
    }

    /// <summary>
    /// Uninstall uses this same path to find and delete the entry.
    /// </summary>
    static string DesktopFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.Combine(Home, ".local", "share"), "applications", "cl.j8.ralvidex.desktop");

    /// <summary>
    /// Quotes a value for a desktop entry Exec line. Backslash is escaped first so later escapes
    /// are not doubled. % becomes %% so it is not read as a field code like %u.
    /// </summary>
    static string DesktopQuote(string value) => "\"" + value
        .Replace("\\", "\\\\")
        .Replace("\"", "\\\"")
        .Replace("`", "\\`")
        .Replace("$", "\\$")
        .Replace("%", "%%") + "\"";

    /// <summary>
    /// Copies the running program to a fixed per-user location and registers it for the ralvidex
    /// scheme. It returns the executable path that Install stores in the state file, and throws on
    /// unsupported platforms.
    /// </summary>
    public static string InstallProtocol()
    {
        Directory.CreateDirectory(Root);
        var source = Environment.ProcessPath ?? throw new IOException("No se encontró el ejecutable.");
        string executable;
        if (OperatingSystem.IsWindows())
        {
            executable = Path.Combine(Root, "RalviDex.exe");
            // Skips the copy when already running from Root, since copying a file onto itself
            // would fail.
            if (!string.Equals(source, executable, StringComparison.OrdinalIgnoreCase)) File.Copy(source, executable, true);
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Protocol);
            root.SetValue("", "URL:RalviDex Connector");
            // An empty URL Protocol value is what marks this class key as a URL scheme; the
            // command below receives the full link as %1.
            root.SetValue("URL Protocol", "");
            using var command = root.CreateSubKey(@"shell\open\command");
            command.SetValue("", "\"" + executable + "\" \"%1\"");
        }
        else if (OperatingSystem.IsLinux())
        {
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            // Only an AppImage launch sets APPIMAGE, which supplies a single file that can be
            // copied.
            if (string.IsNullOrEmpty(appImage)) throw new IOException("Utiliza la AppImage para instalar el enlace de conexión.");
            executable = Path.Combine(Root, "RalviDex.AppImage");
            if (Path.GetFullPath(appImage) != Path.GetFullPath(executable)) File.Copy(appImage, executable, true);
            // Sets the copy to owner read, write and execute, so the desktop entry can run it.
            File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile)!);
            File.WriteAllText(DesktopFile, $"[Desktop Entry]\nType=Application\nName=RalviDex\nExec={DesktopQuote(executable)} %u\nTerminal=false\nNoDisplay=true\nMimeType=x-scheme-handler/{Protocol};\n");
            // Makes the new desktop entry the default handler for the scheme; a failure surfaces
            // as IOException from Exec.
            Exec("xdg-mime", "default", Path.GetFileName(DesktopFile), "x-scheme-handler/" + Protocol);
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Walks up from the base directory to the enclosing .app bundle. Reaching the
            // filesystem root without one means the program was not started from a bundle.
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current is not null && !current.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) current = current.Parent;
            if (current is null) throw new IOException("Abre el configurador desde su paquete .app.");
            var destination = Path.Combine(Home, "Applications", "RalviDex.app");
            // Copies the whole bundle to ~/Applications unless it is already running from there.
            if (current.FullName != destination)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                CopyTree(current.FullName, destination);
            }
            executable = Path.Combine(destination, "Contents", "MacOS", "RalviDex");
            // Registers the bundle with LaunchServices so its declared URL scheme becomes
            // available.
            Exec("/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister", "-f", destination);
        }
        else throw new PlatformNotSupportedException();
        return executable;
    }

    /// <summary>
    /// Recursive copy that overwrites existing files. Outside Windows each file keeps its Unix
    /// mode, which preserves the execute bit on bundle binaries.
    /// </summary>
    static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, target, true);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(file));
        }
        foreach (var directory in Directory.GetDirectories(source)) CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Convenience overload that selects only the default region.
    /// </summary>
    public static string Install(string file) => Install(file, new[] { RegionCatalog.DefaultId }, RegionCatalog.DefaultId);

    /// <summary>
    /// Validates the selection before touching anything and refuses to run while the game is open.
    /// Writing the region file is the last step before the state file is saved.
    /// </summary>
    public static string Install(string file, IEnumerable<string> selectedIds, string selectedId)
    {
        var selection = RegionCatalog.Validate(selectedIds, selectedId);
        RegionPatch.AssertGameClosed();
        RegionPatch.Refresh();
        // The Merge result is unused here. Any exception it or the parse raises stops installation
        // before the handler is registered or the file is written.
        var current = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        RegionPatch.Merge(current, selection, selectedId);
        var executable = InstallProtocol();
        // Returns a backup path, which the self-test shows holds the file's previous content;
        // Install passes it back to the caller.
        var backup = RegionPatch.Write(file, selection, selectedId, false);

        // Existing state is merged into rather than replaced, so a saved gameLauncher survives
        // reinstalling.
        var state = File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject() : new JsonObject();
        state["regionFile"] = Path.GetFullPath(file);
        state["executable"] = executable;
        SetChoices(state, selection, selectedId);
        File.WriteAllText(StatePath, state.ToJsonString());
        return backup;
    }

    /// <summary>
    /// Restores the region file and returns its backup path. It then removes platform registrations
    /// that still point at this install and deletes the state file.
    /// </summary>
    public static string Uninstall(string file)
    {
        RegionPatch.AssertGameClosed();
        var backup = RegionPatch.Write(file, true);
        if (OperatingSystem.IsWindows())
        {
            using var open = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Protocol + @"\shell\open\command");
            // Deletes the class key only when its command starts with the quoted exe path under
            // Root, leaving a handler owned by another program intact.
            if ((open?.GetValue("") as string)?.StartsWith("\"" + Path.Combine(Root, "RalviDex.exe") + "\" ", StringComparison.OrdinalIgnoreCase) == true)
            {
                open?.Dispose();
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Protocol, false);
            }
        }
        else if (OperatingSystem.IsLinux() && File.Exists(DesktopFile))
        {
            // Matches the exact quoted form InstallProtocol wrote, so a desktop file pointing
            // elsewhere is kept.
            if (File.ReadAllText(DesktopFile).Contains(DesktopQuote(Path.Combine(Root, "RalviDex.AppImage")))) File.Delete(DesktopFile);
        }
        else if (OperatingSystem.IsMacOS())
        {
            var app = Path.Combine(Home, "Applications", "RalviDex.app");
            if (Directory.Exists(app)) Exec("/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister", "-u", app);
        }
        // Removing the state file also forgets gameLauncher.
        if (File.Exists(StatePath)) File.Delete(StatePath);
        return backup;
    }

    /// <summary>
    /// Same fallbacks as SavedFile: any read or parse failure gives null.
    /// </summary>
    public static string? GameLauncher()
    {
        try { return JsonNode.Parse(File.ReadAllText(StatePath))?["gameLauncher"]?.GetValue<string>(); }
        catch { return null; }
    }

    /// <summary>
    /// Creates Root first because this can run before Install has made the directory.
    /// </summary>
    public static void SetLauncher(string path)
    {
        Directory.CreateDirectory(Root);
        var state = File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject() : new JsonObject();
        state["gameLauncher"] = path;
        File.WriteAllText(StatePath, state.ToJsonString());
    }

    public static void OpenGame()
    {
        if (OperatingSystem.IsMacOS())
        {
            var launcher = GameLauncher();
            if (string.IsNullOrWhiteSpace(launcher) || !Directory.Exists(launcher) || !launcher.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                throw new IOException("La región está configurada. Elige el acceso .app de Among Us creado por Wine/CrossOver o abre el juego desde ese lanzador.");
            Process.Start(new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { "-a", launcher } });
            return;
        }
        Process.Start(new ProcessStartInfo("steam://rungameid/945360") { UseShellExecute = true });
    }

    /// <summary>
    /// Requires a prior Install. A requested region is added to the saved set rather than replacing
    /// it, and becomes the selected one.
    /// </summary>
    public static void Connect(string? requestedRegion = null)
    {
        var saved = SavedFile() ?? throw new IOException("Instala la conexión a RalviDex primero.");
        RegionPatch.Refresh();
        var current = JsonNode.Parse(File.ReadAllText(saved))!.AsObject();
        var selected = requestedRegion ?? SavedRegion();
        var selectedRegions = RegionCatalog.Validate(SavedRegions().Append(selected), selected);
        // The file is rewritten, and the game required to be closed, only when merging would
        // change it. An already-patched file lets the game launch even while running.
        if (!JsonNode.DeepEquals(current, RegionPatch.Merge(current, selectedRegions, selected)))
        {
            RegionPatch.AssertGameClosed();
            RegionPatch.Write(saved, selectedRegions, selected, false);
        }
        // Throws if the state file vanished after SavedFile read it, since there is no
        // existing-state fallback here.
        var state = JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject();
        SetChoices(state, selectedRegions, selected);
        File.WriteAllText(StatePath, state.ToJsonString());
        OpenGame();
    }

    public static bool IsConnectUri(string text) => TryConnectRegion(text, out _);

    public static bool TryConnectRegion(string text, out string? region)
    {
        region = null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme != Protocol || uri.Host != "connect" ||
            (uri.AbsolutePath != "" && uri.AbsolutePath != "/") ||
            !string.IsNullOrEmpty(uri.Fragment) || !uri.IsDefaultPort || uri.UserInfo != "")
            return false;
        if (uri.Query == "") { region = RegionCatalog.DefaultId; return true; }
        const string prefix = "?region=";
        // Everything after ?region= must equal a catalog id exactly. For ?region=mx&file=x the
        // candidate is "mx&file=x", which matches no id and is rejected.
        if (!uri.Query.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var candidate = uri.Query[prefix.Length..];
        if (!RegionCatalog.All.Any(definition => definition.Id == candidate)) return false;
        region = candidate;
        return true;
    }
}

/// <summary>
/// Returns 0 when every check passes and 1 after printing the first failure to standard error.
/// </summary>
public static class SelfTest
{
    public static int Run()
    {
        // A fresh GUID-named folder keeps runs from sharing files.
        var temp = Path.Combine(Path.GetTempPath(), "ralvidex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            RegionPatch.ValidatePublished(RegionPatch.Published);
            var unrelated = new JsonArray();
            // The unrelated regions are copies of published ones that IsOurs rejects, plus a
            // renamed copy of Custom with another endpoint. The patch must keep them all.
            foreach (var region in RegionPatch.Published["Regions"]!.AsArray().Where(region => !RegionPatch.IsOurs(region)))
                unrelated.Add(region!.DeepClone());
            var existing = RegionPatch.Custom.DeepClone();
            existing["Name"] = "Other community";
            existing["Servers"]![0]!["Ip"] = "https://other.example";
            unrelated.Add(existing);
            var original = new JsonObject
            {
                ["CurrentRegionIdx"] = 3,
                ["Regions"] = unrelated,
                ["UnrelatedSetting"] = "keep"
            };
            var target = Path.Combine(temp, "regionInfo.json");
            // Masks 1 to 7 cover every non-empty subset of the first three catalog regions. For
            // example, mask 5 (binary 101) selects indexes 0 and 2, and each member of a subset is
            // tried as the selected id.
            foreach (var mask in Enumerable.Range(1, 7))
            foreach (var selectedId in RegionCatalog.All.Where((region, index) => (mask & (1 << index)) != 0).Select(region => region.Id))
            {
                var selection = RegionCatalog.All.Where((region, index) => (mask & (1 << index)) != 0).Select(region => region.Id).ToArray();
                File.WriteAllText(target, original.ToJsonString());
                var before = File.ReadAllText(target);
                Check(File.ReadAllText(RegionPatch.Write(target, selection, selectedId, false)) == before, "Backup changed");
                var current = JsonNode.Parse(File.ReadAllText(target))!.AsObject();
                // Expects the four unrelated entries of original plus exactly one entry per
                // selected region.
                Check(current["Regions"]!.AsArray().Count == 4 + selection.Length, "Lost or added unselected regions");
                Check(current["UnrelatedSetting"]!.GetValue<string>() == "keep", "Lost unrelated setting");
                Check(current["Regions"]![current["CurrentRegionIdx"]!.GetValue<int>()]!["Servers"]![0]!["Ip"]!.GetValue<string>() == RegionCatalog.Get(selectedId).Endpoint, "Wrong initial region");
                // Merging an already-written file must return an equal document, which is what
                // lets Connect skip rewriting.
                Check(JsonNode.DeepEquals(current, RegionPatch.Merge(current, selection, selectedId)), "Repair is not idempotent");
                Check(current["Regions"]!.AsArray().Any(region => region?["Name"]?.GetValue<string>() == "Other community"), "Lost another community");
            }
            // Merging again with a smaller selection must drop the regions that were deselected,
            // leaving one of ours.
            var after = RegionPatch.Merge(RegionPatch.Merge(original, new[] { "us", "mx", "vrg" }, "vrg"), new[] { "mx" }, "mx");
            Check(after["Regions"]!.AsArray().Count(RegionPatch.IsOurs) == 1, "Deselecting regions did not remove them");
            var installed = RegionPatch.Merge(original, new[] { "us", "mx", "vrg" }, "us");
            installed["CurrentRegionIdx"] = 3;
            // CurrentRegionIdx is forced to 3 first so removal must keep the unrelated region that
            // was selected there.
            var uninstalled = RegionPatch.Remove(installed);
            Check(uninstalled["Regions"]!.AsArray().Count == 4, "Uninstall lost unrelated regions");
            Check(uninstalled["Regions"]![uninstalled["CurrentRegionIdx"]!.GetValue<int>()]!["Name"]!.GetValue<string>() == "Other community", "Uninstall changed selected unrelated region");
            // A file without the expected shape must make Write throw InvalidDataException and
            // leave the file byte-for-byte unchanged.
            File.WriteAllText(target, "{\"unrelated\":true}");
            try { RegionPatch.Write(target, new[] { "mx" }, "mx", false); throw new Exception("Accepted invalid JSON schema"); }
            catch (InvalidDataException) { }
            Check(File.ReadAllText(target) == "{\"unrelated\":true}", "Modified invalid file");
            foreach (var valid in new[] { "ralvidex://connect", "ralvidex://connect?region=us", "ralvidex://connect?region=mx", "ralvidex://connect?region=vrg" })
                Check(Connector.IsConnectUri(valid), "Rejected allowed URI");
            // Each rejected link breaks one rule of TryConnectRegion: scheme, path, user info,
            // fragment, unknown id, extra query text or explicit port.
            foreach (var invalid in new[] { "ralvidex://connect?file=C:/secret", "https://connect", "ralvidex://connect/evil", "ralvidex://user@connect", "ralvidex://connect#evil", "ralvidex://connect?region=unknown", "ralvidex://connect?region=mx&file=x", "ralvidex://connect?region=mx&region=vrg", "ralvidex://connect:123?region=mx" })
                Check(!Connector.IsConnectUri(invalid), "Accepted unsafe URI: " + invalid);
            var changedEndpoint = RegionPatch.Published.DeepClone().AsObject();
            // Altering the endpoint of the fifth published region must make ValidatePublished
            // throw.
            changedEndpoint["Regions"]![4]!["Servers"]![0]!["Ip"] = "https://evil.example";
            try { RegionPatch.ValidatePublished(changedEndpoint); throw new Exception("Accepted changed endpoint"); }
            catch (InvalidDataException) { }
            try { RegionPatch.Merge(original, Array.Empty<string>(), "us"); throw new Exception("Accepted no selection"); }
            catch (ArgumentException) { }
            Console.WriteLine("PASS: all region combinations, initial selection, backups, repair, deselection, unrelated communities, uninstall, endpoint validation and strict regional links.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            return 1;
        }
        finally
        {
            // Removes the files and then the folder; the test writes files only at its top level.
            foreach (var path in Directory.GetFiles(temp)) File.Delete(path);
            Directory.Delete(temp);
        }
    }

    /// <summary>
    /// Throws a plain Exception with the message, which Run catches and reports.
    /// </summary>
    internal static void Check(bool valid, string message)
    {
        if (!valid) throw new Exception(message);
    }
}
