/*
 * Entry point and desktop window for a region connector. Main handles two command-line modes
 * before any UI starts: a self-test whose result becomes the exit code, and a headless install
 * that proceeds only when exactly one installation is detected. Otherwise Avalonia starts
 * ConnectorApp, which applies a dark Fluent theme, creates InstallerWindow and forwards protocol
 * activations accepted by Connector.IsConnectUri to it. The window gathers checked regions, an
 * initial region and a regionInfo.json path. Install, uninstall, open and link connections all
 * report their outcome through Run into one status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace RalviDex;

public class Program
{
    /// <summary>
    /// Static so the window's Opened handler can read startup arguments later; the empty default
    /// means no link is found if Main never assigned it.
    /// </summary>
    public static string[] Arguments = [];

    [STAThread]
    public static int Main(string[] args)
    {
        // Stored before any branch so a connect URI passed at launch is still visible once the
        // window opens.
        Arguments = args;
        // The flag may appear anywhere in the arguments and takes priority over every other mode.
        if (args.Contains("--self-test"))
        {
            return SelfTest.Run();
        }

        // SequenceEqual requires this flag to be the only argument; "--install-detected --x" falls
        // through to the GUI.
        if (args.SequenceEqual(["--install-detected"]))
        {
            try
            {
                var files = Connector.FindFiles().ToArray();
                // Both zero and several detected files abort: the exception is caught below, its
                // message goes to stderr and the exit code is 1.
                if (files.Length != 1)
                {
                    throw new IOException("Se requiere elegir una instalación en la interfaz.");
                }
                // Whatever the single-argument Install returns is printed to stdout before exiting
                // with 0.
                Console.WriteLine(Connector.Install(files[0]));
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        // The desktop lifetime blocks until the app closes and its result is returned as the
        // process exit code.
        return AppBuilder.Configure<ConnectorApp>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}

public class ConnectorApp : Application
{
    public override void Initialize()
    {
        // Forces the dark variant regardless of the OS setting, matching the near-black window
        // background.
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A window is created only under the classic desktop lifetime.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new InstallerWindow();
            desktop.MainWindow = window;
            // When the activation feature is unavailable, links reach the window only through the
            // startup arguments read in its Opened handler.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
            {
                lifetime.Activated += (_, args) =>
                {
                    // Non-protocol activations and URIs rejected by IsConnectUri are ignored.
                    if (args is ProtocolActivatedEventArgs protocol && Connector.IsConnectUri(protocol.Uri.ToString()))
                    {
                        window.ConnectFromLink(protocol.Uri.ToString());
                    }
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}

public class InstallerWindow : Window
{
    /// <summary>
    /// Written by Run and by the two picker handlers, showing either success text or an exception
    /// message.
    /// </summary>
    private readonly TextBlock status = new() { Text = "Detectando Among Us…", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Items are plain path strings; SelectedFile casts the selection back to string.
    /// </summary>
    private readonly ComboBox files = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 42 };
    /// <summary>
    /// Holds only the currently checked RegionDefinition items and is rebuilt by UpdateActive.
    /// </summary>
    private readonly ComboBox active = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 42 };
    /// <summary>
    /// Keyed by region Id and filled in catalog order, so lookups by Id from CheckedIds,
    /// UpdateActive and ConnectFromLink resolve to these boxes.
    /// </summary>
    private readonly Dictionary<string, CheckBox> regions = new();
    private readonly Button install = new() { Content = "Instalar / Reparar", Background = Brush.Parse("#f33b4f"), Foreground = Brushes.White, Padding = new Avalonia.Thickness(20, 12) };
    /// <summary>
    /// Starts disabled; enabled when a saved file exists or after an install, disabled again after
    /// uninstall.
    /// </summary>
    private readonly Button open = new() { Content = "Abrir Among Us", IsEnabled = false, Padding = new Avalonia.Thickness(20, 12) };
    private readonly Button uninstall = new() { Content = "Desinstalar conexión", Padding = new Avalonia.Thickness(20, 12) };

    public InstallerWindow()
    {
        Title = "RalviDex · Tus regiones";
        Width = 800;
        Height = 820;
        MinWidth = 620;
        MinHeight = 600;
        Background = Brush.Parse("#090909");
        var manual = new Button { Content = "Elegir otra instalación…", Padding = new Avalonia.Thickness(15, 9) };
        // Shown only on macOS; the chosen .app path is passed to SetLauncher and nothing else in
        // the window changes.
        var manualLauncher = new Button { Content = "Elegir acceso de Among Us (.app)…", IsVisible = OperatingSystem.IsMacOS() };
        manualLauncher.Click += async (_, _) =>
        {
            try
            {
                var selected = (await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Acceso de Among Us creado por Wine / CrossOver",
                    AllowMultiple = false,
                    FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Aplicación de Among Us") { Patterns = ["*.app"] }]
                })).FirstOrDefault()?.TryGetLocalPath();
                // A cancelled picker, or an item without a local path, yields null, so nothing is
                // saved.
                if (selected is not null)
                {
                    Connector.SetLauncher(selected);
                    status.Text = "Acceso del juego guardado: " + selected;
                }
            }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        var panel = new StackPanel { Spacing = 4 };
        // With no saved file every catalog region starts checked; otherwise only the saved region
        // ids do.
        var checkedIds = Connector.SavedFile() is null ? RegionCatalog.All.Select(region => region.Id).ToArray() : Connector.SavedRegions();
        foreach (var region in RegionCatalog.All)
        {
            var check = new CheckBox { Content = region.Label, IsChecked = checkedIds.Contains(region.Id) };
            regions.Add(region.Id, check);
            panel.Children.Add(check);
            // Each toggle rebuilds the initial-region list, keeping the current selection when it
            // is still checked.
            check.IsCheckedChanged += (_, _) => UpdateActive();
        }
        // Called after every checkbox exists so the saved region can be preselected; if it is
        // unchecked, the first checked region is used instead.
        UpdateActive(Connector.SavedRegion());
        var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 12, LineSpacing = 12 };
        actions.Children.Add(install);
        actions.Children.Add(open);
        actions.Children.Add(uninstall);
        var scroller = new ScrollViewer();
        var root = new StackPanel { Margin = new Avalonia.Thickness(32), Spacing = 15 };
        root.Children.Add(new TextBlock { Text = "RALVIDEX", Foreground = Brush.Parse("#f33b4f"), FontSize = 14, FontWeight = Avalonia.Media.FontWeight.Bold, LetterSpacing = 3 });
        root.Children.Add(new TextBlock { Text = "Elige dónde jugar.", FontSize = 30, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "Marca las regiones que quieras añadir y elige cuál quedará seleccionada al abrir Among Us.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        root.Children.Add(panel);
        root.Children.Add(new TextBlock { Text = "REGIÓN INICIAL", Foreground = Brushes.Gray, FontSize = 11 });
        root.Children.Add(active);
        root.Children.Add(new TextBlock { Text = "Las regiones Free pueden apagarse por límites del alojamiento. El respaldo permite nuevas conexiones a RalviDex; una partida en curso no se transfiere.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.LightGray });
        root.Children.Add(new TextBlock { Text = "INSTALACIÓN DE AMONG US", Foreground = Brushes.Gray, FontSize = 11 });
        root.Children.Add(files);
        root.Children.Add(manual);
        root.Children.Add(manualLauncher);
        root.Children.Add(new TextBlock { Text = "Cierra el juego antes de continuar. Se guarda un respaldo y se conservan las regiones de otras comunidades. Desmarcar una región de RalviDex la retira al instalar o reparar.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.LightGray });
        root.Children.Add(actions);
        root.Children.Add(new Border { BorderBrush = Brush.Parse("#f33b4f"), BorderThickness = new Avalonia.Thickness(3, 0, 0, 0), Padding = new Avalonia.Thickness(15, 8), Child = status });
        root.Children.Add(new TextBlock { Text = OperatingSystem.IsMacOS() ? "macOS experimental: necesitas Among Us funcionando mediante Wine/CrossOver y su archivo de regiones. Este conector no instala el juego." : "Sin administrador. Descarga únicamente la configuración de las regiones; no descarga otros programas. Desinstalar retira las tres regiones del conector y su enlace; conserva los respaldos y otras comunidades.", FontSize = 12, Foreground = Brushes.Gray, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        scroller.Content = root;
        Content = scroller;

        // The first detected installation is preselected; an empty list leaves nothing selected,
        // so SelectedFile throws until the user picks one.
        var paths = Connector.FindFiles().ToList();
        files.ItemsSource = paths;
        if (paths.Count > 0)
        {
            files.SelectedIndex = 0;
        }
        status.Text = paths.Count > 0 ? "Instalación encontrada. Elige tus regiones y pulsa Instalar / Reparar." : "Abre el juego al menos una vez. Si usas otra biblioteca o prefijo, elige su regionInfo.json.";
        var savedFile = Connector.SavedFile();
        // Open is enabled only if the previously saved file still exists on disk.
        if (savedFile is not null && File.Exists(savedFile))
        {
            open.IsEnabled = true;
        }

        manual.Click += async (_, _) =>
        {
            try
            {
                var selected = (await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Selecciona regionInfo.json de Among Us",
                    AllowMultiple = false,
                    FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Regiones de Among Us") { Patterns = ["regionInfo.json", "*.json"] }]
                })).FirstOrDefault()?.TryGetLocalPath();
                if (selected is not null)
                {
                    // Replaces the detected list with the single chosen path, discarding the
                    // detected entries.
                    files.ItemsSource = new[] { selected };
                    files.SelectedIndex = 0;
                }
            }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        install.Click += (_, _) => Run(() =>
        {
            // ActiveId and SelectedFile throw with a user-facing message when nothing is selected,
            // and Run shows it instead of installing.
            var active = ActiveId();
            var backup = Connector.Install(SelectedFile(), CheckedIds(), active);
            // Reached only if Install did not throw, so a failed install leaves the button state
            // unchanged.
            open.IsEnabled = true;
            return $"Regiones instaladas. Región inicial: {RegionCatalog.Get(active).Label}.\nRespaldo: {backup}";
        });
        uninstall.Click += (_, _) => Run(() =>
        {
            var backup = Connector.Uninstall(SelectedFile());
            open.IsEnabled = false;
            return $"Conexión desinstalada. Tus otras comunidades se conservan.\nRespaldo: {backup}";
        });
        open.Click += (_, _) => Run(() =>
        {
            var active = ActiveId();
            Connector.Connect(active);
            return $"Abriendo Among Us con {RegionCatalog.Get(active).Name} seleccionada.";
        });
        // Handled after the window is shown so the status line is visible; only the first argument
        // accepted by IsConnectUri is used.
        Opened += (_, _) =>
        {
            var uri = Program.Arguments.FirstOrDefault(Connector.IsConnectUri);
            if (uri is not null) ConnectFromLink(uri);
        };
    }

    /// <summary>
    /// IsChecked is nullable, so only an explicit true counts as checked.
    /// </summary>
    private string[] CheckedIds() => RegionCatalog.All.Where(region => regions[region.Id].IsChecked == true).Select(region => region.Id).ToArray();
    private string ActiveId() => (active.SelectedItem as RegionDefinition)?.Id ?? throw new IOException("Marca al menos una región y elige una región inicial.");

    /// <summary>
    /// Example: with A, B and C checked and B selected, unchecking B rebuilds the list as A, C; B
    /// is no longer present, so A is selected. Unchecking everything leaves no selection, and
    /// ActiveId then throws.
    /// </summary>
    private void UpdateActive(string? preferred = null)
    {
        preferred ??= (active.SelectedItem as RegionDefinition)?.Id;
        // TryGetValue skips catalog regions that have no checkbox in the dictionary.
        var checkedRegions = RegionCatalog.All.Where(region => regions.TryGetValue(region.Id, out var box) && box.IsChecked == true).ToArray();
        active.ItemsSource = checkedRegions;
        active.SelectedItem = checkedRegions.FirstOrDefault(region => region.Id == preferred) ?? checkedRegions.FirstOrDefault();
    }

    public void ConnectFromLink(string uri)
    {
        Run(() =>
        {
            // The parsed region may be null; it is passed to Connect as is, and the window falls
            // back to the saved region for display.
            if (!Connector.TryConnectRegion(uri, out var region)) throw new IOException("El enlace de conexión no es válido.");
            Connector.Connect(region);
            var selected = region ?? Connector.SavedRegion();
            // Checking the box triggers UpdateActive once; the explicit call then makes this
            // region the initial selection.
            regions[selected].IsChecked = true;
            UpdateActive(selected);
            return $"{RegionCatalog.Get(selected).Name} configurada. Abriendo Among Us…";
        });
    }

    private string SelectedFile() => files.SelectedItem as string ?? throw new IOException("Selecciona la instalación de Among Us.");

    /// <summary>
    /// Exceptions never propagate from UI handlers: any exception's message replaces the status
    /// text, just as a success message does.
    /// </summary>
    private void Run(Func<string> action)
    {
        try { status.Text = action(); }
        catch (Exception exception) { status.Text = exception.Message; }
    }
}
