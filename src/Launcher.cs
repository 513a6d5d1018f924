/*
 * Runs the launcher window and its command-line modes. The constructor builds the UI from inline
 * XAML, wires the buttons and starts an update check once the window loads. The play button runs
 * the update check again and, only if it succeeds, starts the client after a license check and a
 * scan for a running copy. Refresh turns the shared flags (updating, launching, updateReady) into
 * the button and status text. Main handles the elevated DEP arguments, a silent installation
 * check, and two preview modes that save PNG renders instead of opening the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Web.Script.Serialization;
using BrareLia;

public class Launcher : Window
{
    /// <summary>
    /// Base address; OpenSite appends a relative page or fragment directly, so it must keep its
    /// trailing slash.
    /// </summary>
    const string Site = "https://game-portal.example/";
    /// <summary>
    /// Folder of the running executable; the client, its Data folder, assets and launcher.json are
    /// all looked up from here.
    /// </summary>
    readonly string root;
    Settings settings;
    TextBlock status, folder;
    Button play;
    /// <summary>
    /// Together these flags gate every action: launching and updating block re-entry, and
    /// updateReady is set only after a successful update run.
    /// </summary>
    bool launching;
    bool updating;
    bool updateReady;
    /// <summary>
    /// Shown by Refresh while an update runs or has not succeeded; progress callbacks and the
    /// outcome of CheckUpdates overwrite it.
    /// </summary>
    string updateMessage = "Conferindo atualizações...";
    ProgressBar updateProgress;

    /// <summary>
    /// previewMode skips the automatic update check so renders can be made without network access.
    /// </summary>
    public Launcher(bool previewMode = false)
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        Title = "MU BRASAREN • Launcher";
        Width = 1060; Height = 670; MinWidth = 940; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = (Brush)new BrushConverter().ConvertFromString("#090D10");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");

        string xaml = @"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Grid.Resources>
   <Style TargetType='Button'><Setter Property='Foreground' Value='#EBD6A3'/><Setter Property='Background' Value='#11191D'/><Setter Property='BorderBrush' Value='#655432'/><Setter Property='Padding' Value='18,10'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FontSize' Value='12'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='edge' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}' CornerRadius='2'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='#F3D797'/><Setter TargetName='edge' Property='Opacity' Value='0.85'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='edge' Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
  </Grid.Resources>
  <Grid.RowDefinitions><RowDefinition Height='78'/><RowDefinition Height='*'/><RowDefinition Height='114'/></Grid.RowDefinitions>
  <Border BorderBrush='#4C412D' BorderThickness='0,0,0,1' Padding='30,0'><DockPanel LastChildFill='False'>
   <StackPanel DockPanel.Dock='Left' Orientation='Horizontal' VerticalAlignment='Center'><Image x:Name='logo' Width='48' Height='54' Margin='0,0,12,0' Stretch='Uniform' RenderOptions.BitmapScalingMode='HighQuality'/><StackPanel><TextBlock Text='MU BRASAREN' FontFamily='Georgia' FontSize='27' Foreground='#E9CF91'/><TextBlock Text='SUA PRÓXIMA LENDA' FontSize='9' Foreground='#9F947D' /></StackPanel></StackPanel>
   <StackPanel DockPanel.Dock='Right' Orientation='Horizontal' VerticalAlignment='Center'><Button x:Name='website' Content='SITE OFICIAL' Margin='0,0,10,0'/><Button x:Name='signup' Content='CRIAR CONTA'/><Button x:Name='settingsButton' ToolTip='Configurações' Padding='10,4' Margin='10,0,0,0'><TextBlock Text='⚙' FontFamily='Segoe UI Symbol' FontSize='24'/></Button></StackPanel>
  </DockPanel></Border>
  <Grid Grid.Row='1' ClipToBounds='True'>
   <Grid.ColumnDefinitions><ColumnDefinition Width='1.1*'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
   <Image x:Name='hero' Grid.Column='1' Stretch='Uniform' Margin='-15,10,-15,0' IsHitTestVisible='False'/>
   <StackPanel Margin='38,38,0,22' VerticalAlignment='Center'>
    <TextBlock Text='UM NOVO CAPÍTULO' Foreground='#D0B77D' FontSize='11' Margin='0,0,0,18'/>
    <TextBlock Text='LENDAS SÃO' FontFamily='Georgia' FontSize='42' Foreground='#F0E8D6'/>
    <TextBlock Text='FORJADAS AQUI.' FontFamily='Georgia' FontSize='42' Foreground='#DABD7C' Margin='0,0,0,18'/>
    <TextBlock Text='O próximo encontro começa no BRASAREN.' Foreground='#B7B9B8' FontSize='15'/>
    <Border Background='#10171A' BorderBrush='#383529' BorderThickness='1' Margin='0,26,20,0' Padding='18,14'><StackPanel><TextBlock Text='NOVIDADES DO MU BRASAREN' FontSize='11' Foreground='#C9AC70'/><TextBlock Text='Prepare sua guild para uma nova jornada.' TextWrapping='Wrap' Margin='0,8,0,5' FontSize='15'/><TextBlock Text='A data de inauguração será anunciada nos canais oficiais.' TextWrapping='Wrap' Foreground='#959B9B' FontSize='12'/><Button x:Name='news' Content='ACOMPANHAR NOVIDADES  →' HorizontalAlignment='Left' Margin='0,12,0,0'/></StackPanel></Border>
   </StackPanel>
  </Grid>
  <Border Grid.Row='2' BorderBrush='#4C412D' BorderThickness='0,1,0,0' Background='#0D1215' Padding='30,16'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='240'/></Grid.ColumnDefinitions>
   <StackPanel VerticalAlignment='Center' Margin='0,0,18,0'><TextBlock x:Name='status' FontSize='14' Foreground='#E6CC91'/><ProgressBar x:Name='updateProgress' Height='4' Minimum='0' Maximum='100' Foreground='#D1AD67' Background='#20292D' Margin='0,6,0,0'/><TextBlock x:Name='folder' Foreground='#919A9D' FontSize='10' Margin='0,5,0,8' TextTrimming='CharacterEllipsis'/><StackPanel Orientation='Horizontal'><TextBlock Text='MU BRASAREN • cliente para Windows' Foreground='#798286' FontSize='10' VerticalAlignment='Center' Margin='12,0,0,0'/></StackPanel></StackPanel>
   <Button x:Name='play' Grid.Column='1' Content='JOGAR  →' Background='#D1AD67' Foreground='#14120D' BorderBrush='#F0D6A1' FontFamily='Georgia' FontSize='28' FontWeight='Bold'/>
  </Grid></Border>
 </Grid>";

        // Named elements are found in the parsed tree with FindName, so their x:Name values here
        // must match the names in the XAML string.
        var ui = (Grid)XamlReader.Parse(xaml);
        Content = ui;
        status = (TextBlock)ui.FindName("status");
        folder = (TextBlock)ui.FindName("folder");
        play = (Button)ui.FindName("play");

        var logo = (Image)ui.FindName("logo");
        string logoPath = Path.Combine(root, "assets", "logo-hd.png");
        // Each image is optional; a missing file leaves the element empty instead of failing
        // construction.
        if (File.Exists(logoPath)) logo.Source = new BitmapImage(new Uri(logoPath));
        string iconPath = Path.Combine(root, "assets", "logo.ico");
        if (File.Exists(iconPath)) Icon = new BitmapImage(new Uri(iconPath));
        var hero = (Image)ui.FindName("hero");
        string heroPath = Path.Combine(root, "assets", "hero.png");
        if (File.Exists(heroPath)) hero.Source = new BitmapImage(new Uri(heroPath));

        ((Button)ui.FindName("website")).Click += delegate { OpenSite(""); };
        ((Button)ui.FindName("news")).Click += delegate { OpenSite("#comunidade"); };
        ((Button)ui.FindName("signup")).Click += delegate { OpenSite("cadastro.html"); };
        ((Button)ui.FindName("settingsButton")).Click += delegate { ShowSettings(); };
        updateProgress = (ProgressBar)ui.FindName("updateProgress");
        // Every click re-runs the update check first; the client starts only if that run set
        // updateReady, so a failed or skipped check never launches.
        play.Click += async delegate { await CheckUpdates(); if (updateReady) LaunchClient(); };
        // Checking on Loaded instead of in the constructor lets the window appear before the
        // network work begins.
        Loaded += async delegate
        {
            if (!previewMode) await CheckUpdates();
        };
        // Must come before Refresh, which reads settings.ClientDirectory and would fail on a null
        // settings object.
        LoadSettings();
        Refresh();
    }

    /// <summary>
    /// Runs the updater on a worker thread and records the outcome in updateReady and
    /// updateMessage; errors are reported in a message box and the play button becomes a retry.
    /// </summary>
    async Task CheckUpdates()
    {
        // Returns without touching updateReady when a check or launch is already in progress, so a
        // second click during a check cannot launch.
        if (updating || launching) return;
        // updateReady is cleared before the run, so a stale success cannot survive a failed retry.
        updating = true; updateReady = false; updateMessage = "Conferindo atualizações..."; Refresh();
        try
        {
            // The second argument is null unless the install folder and a specific workspace
            // folder both exist, in which case that workspace path is passed instead.
            string work = Core.WorkFor(root, Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Equals(@"C:\Users\DevUser\Desktop\player", StringComparison.OrdinalIgnoreCase) && Directory.Exists(@"E:\CalmeDexSpecialItems\workspace") ? @"E:\CalmeDexSpecialItems\workspace\diagnostics\player-update-cache" : null);
            // Core.Run blocks, so it goes through Task.Run; its progress callback arrives on that
            // worker thread and uses Dispatcher.Invoke because WPF controls may only be changed on
            // the UI thread. The key is an RSA public key in the .NET XML key format.
            string version = await Task.Run(() => Core.Run(root, work, new HttpsTransport(), UpdateProfile.PublicKey, (text, value) => Dispatcher.Invoke(() => { updateMessage = text; status.Text = text; updateProgress.Value = value; }), null, true));
            // Reached only if Run returned without throwing; the returned string is shown as the
            // installed version.
            updateReady = true; updateMessage = "Cliente atualizado • " + version;
        }
        catch (Exception ex)
        {
            updateMessage = "Atualização pendente • clique para tentar novamente";
            MessageBox.Show(this, "Não foi possível concluir a atualização.\n\n" + ex.Message, "Atualização MU BRASAREN");
        }
        finally { updating = false; Refresh(); }
    }

    /// <summary>
    /// A missing, unreadable or malformed launcher.json, or one that deserializes to null, falls
    /// back to default Settings.
    /// </summary>
    void LoadSettings()
    {
        try { settings = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Path.Combine(root, "launcher.json"))); }
        catch { settings = new Settings(); }
        if (settings == null) settings = new Settings();
        // Whatever the file says, the client folder is always forced to the launcher's own folder.
        settings.ClientDirectory = root;
    }

    /// <summary>
    /// Public and static so the --check mode in Main can resolve the client path without a window.
    /// </summary>
    public static string ClientExecutable(string directory) { return Path.Combine(Path.GetFullPath(directory), "main.exe"); }
    string MainPath { get { return ClientExecutable(root); } }

    /// <summary>
    /// Recomputes button and status text from the flags and the files on disk; called after every
    /// state change, including from finally blocks.
    /// </summary>
    void Refresh()
    {
        bool files = File.Exists(MainPath) && Directory.Exists(Path.Combine(settings.ClientDirectory, "Data"));
        // The license is checked only when the client files exist, because && skips
        // Licensing.Check otherwise.
        ServerLicense license; String message; bool licensed = files && Licensing.Check(root, MainPath, out license, out message);
        // The button stays enabled when the last update failed, relabelled as a retry.
        play.IsEnabled = !updating && !launching; play.Content = updateReady ? "JOGAR  →" : "VERIFICAR UPDATE";
        // Priority order: update state first, then missing files, then the license result. For
        // example, updateReady true, files present and license failing gives the "não validado"
        // text.
        status.Text = updating || !updateReady ? updateMessage : !files ? "Arquivos do cliente não encontrados nesta instalação" : licensed ? "MU BRASAREN • pronto para jogar" : "Cliente não validado • confira a instalação oficial";
        folder.Text = "Cliente oficial • Windows";
    }

    void ShowSettings() { CreateSettings(false).ShowDialog(); }

    /// <summary>
    /// Builds the settings dialog without showing it, so the preview mode can render it offscreen;
    /// preview leaves Owner unset because the launcher window is never shown then.
    /// </summary>
    public Window CreateSettings(bool preview)
    {
        var dialog = new Window { Title = "MU BRASAREN • Configurações", Width = 490, Height = 440, Owner = preview ? null : this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = Background, Foreground = Foreground };
        // Borrows the main grid's resources so the dialog's buttons get the same Button style;
        // this depends on the constructor having set Content.
        dialog.Resources.MergedDictionaries.Add(((Grid)Content).Resources);
        var panel = new StackPanel { Margin = new Thickness(28) }; dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "CONFIGURAÇÕES DO JOGO", FontSize = 19, Foreground = Brushes.Wheat, Margin = new Thickness(0,0,0,20) });
        panel.Children.Add(new TextBlock { Text = "Modo de exibição", FontSize = 14, Margin = new Thickness(0,0,0,8) });
        var mode = new ComboBox { FontSize = 14, Height = 34, Foreground = Brushes.Black, Background = Brushes.White };
        mode.Items.Add("Modo janela"); mode.Items.Add("Tela cheia sem bordas");
        // Index 0 means windowed, and the save handler maps index 0 back to true, so the item
        // order must stay in step with both.
        mode.SelectedIndex = DisplayOptions.ReadWindowed() ? 0 : 1;
        panel.Children.Add(mode);
        panel.Children.Add(new TextBlock { Text = "A alteração vale na próxima abertura do jogo.", Foreground = Brushes.Silver, FontSize = 12, Margin = new Thickness(0,8,0,22) });
        panel.Children.Add(new TextBlock { Text = "COMPATIBILIDADE • DEP", Foreground = Brushes.Wheat, FontSize = 13, Margin = new Thickness(0,0,0,8) });
        panel.Children.Add(new TextBlock { Text = "Opcional: reduz a proteção DEP apenas deste jogo. O Windows solicita permissão de administrador.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, FontSize = 12 });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 20) };
        panel.Children.Add(actions);
        var enable = new Button { Content = "ADICIONAR EXCEÇÃO", Padding = new Thickness(12,8,12,8) };
        var reset = new Button { Content = "RESTAURAR PADRÃO", Padding = new Thickness(12,8,12,8), Margin = new Thickness(10,0,0,0) };
        actions.Children.Add(enable); actions.Children.Add(reset);
        enable.Click += delegate { ConfigureDep(true); };
        reset.Click += delegate { ConfigureDep(false); };

        var save = new Button { Content = "SALVAR CONFIGURAÇÕES", Padding = new Thickness(16,10,16,10), Background = (Brush)new BrushConverter().ConvertFromString("#D1AD67"), Foreground = Brushes.Black };
        panel.Children.Add(save);
        // The dialog closes only when saving succeeds; on an exception it stays open with the
        // error shown.
        save.Click += delegate {
            try { DisplayOptions.Save(mode.SelectedIndex == 0); dialog.Close(); }
            catch (Exception ex) { MessageBox.Show(dialog, "Não foi possível salvar: " + ex.Message, "MU BRASAREN"); }
        };
        return dialog;
    }

    /// <summary>
    /// Asks for elevation by starting a second copy of this executable with --dep-add or
    /// --dep-remove; Main in that copy applies the change and reports the result itself.
    /// </summary>
    void ConfigureDep(bool add)
    {
        try
        {
            // Elevation is only requested for an installation that passes the license check.
            ServerLicense license; string message; if (!Licensing.Check(root, MainPath, out license, out message)) throw new Exception("Valide a instalação oficial antes de configurar o DEP.");
            // The using only releases the process handle and does not wait for the elevated copy
            // to finish.
            using (var process = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, add ? "--dep-add" : "--dep-remove") { UseShellExecute = true, Verb = "runas", WorkingDirectory = root })) { }
        }
        catch (Win32Exception ex) { MessageBox.Show(this, ex.NativeErrorCode == 1223 ? "A configuração foi cancelada; nada foi aplicado." : ex.Message, "Compatibilidade DEP"); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Compatibilidade DEP"); }
    }

    void OpenSite(string anchor)
    {
        // Shell execution hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo((string.IsNullOrWhiteSpace(settings.SiteUrl) ? Site : settings.SiteUrl) + anchor) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível abrir o navegador: " + ex.Message); }
    }

    /// <summary>
    /// Starts main.exe only when the last update succeeded, the license passes and no client from
    /// this folder is running, then minimizes the launcher.
    /// </summary>
    void LaunchClient()
    {
        if (launching || updating || !updateReady) return;
        // A failed license shows the checker's own message and refreshes the status instead of
        // starting anything.
        ServerLicense license; string message; if (!Licensing.Check(root, MainPath, out license, out message)) { MessageBox.Show(this, message, "Licença do servidor"); Refresh(); return; }
        try
        {
            // Matches processes by name only, then compares full paths so a copy installed
            // elsewhere does not block this one.
            foreach (var process in Process.GetProcessesByName("main"))
            {
                using (process)
                {
                    try
                    {
                        // MainModule throws Win32Exception when another process cannot be
                        // inspected, for example across bitness or privilege levels.
                        if (string.Equals(process.MainModule.FileName, MainPath, StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show(this, "O MU BRASAREN já está aberto.", "Cliente em execução");
                            return;
                        }
                    }
                    catch (Win32Exception)
                    {
                        // An unreadable process named main is treated as a possible running
                        // client, so launching is refused.
                        MessageBox.Show(this, "Já existe um cliente main.exe em execução. Confira a janela aberta antes de iniciar outra.", "Cliente em execução");
                        return;
                    }
                }
            }

            // The finally block resets launching right after Process.Start returns, so the flag
            // only covers the start itself.
            launching = true;
            play.IsEnabled = false;
            status.Text = "Abrindo MU BRASAREN…";
            // The working directory is set to the client folder so the client finds its relative
            // files.
            var info = new ProcessStartInfo(MainPath) { WorkingDirectory = settings.ClientDirectory, UseShellExecute = true };
            Process.Start(info);
            WindowState = WindowState.Minimized;
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show(this, ex.NativeErrorCode == 1223 ? "A abertura foi cancelada no Windows." : "Não foi possível abrir o cliente: " + ex.Message, "MU BRASAREN");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível abrir o cliente: " + ex.Message, "MU BRASAREN");
        }
        finally { launching = false; Refresh(); }
    }

    /// <summary>
    /// WPF needs an STA thread for all windows, including the offscreen preview renders.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Elevated mode started by ConfigureDep: applies the DEP change to the executable's folder
        // and exits with 0 or 1 without opening the launcher.
        if (args.Length == 1 && (args[0] == "--dep-add" || args[0] == "--dep-remove"))
        {
            try
            {
                DepCompatibility.Apply(AppDomain.CurrentDomain.BaseDirectory, args[0] == "--dep-add");
                MessageBox.Show("Configuração DEP aplicada somente ao MU BRASAREN. Abra o jogo novamente.", "MU BRASAREN");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Compatibilidade DEP");
                Environment.Exit(1);
            }
            return;
        }

        // Headless check. Exit codes: 2 means main.exe or Data is missing, 3 means the hero image
        // is missing, 4 means the license check failed, and 0 means everything passed.
        if (args.Length == 1 && args[0] == "--check")
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(ClientExecutable(directory)) || !Directory.Exists(Path.Combine(directory, "Data"))) Environment.Exit(2);
            if (!File.Exists(Path.Combine(directory, "assets", "hero.png"))) Environment.Exit(3);
            ServerLicense license; string message;
            if (!Licensing.Check(directory, ClientExecutable(directory), out license, out message)) Environment.Exit(4);
            Environment.Exit(0);
            return;
        }

        // Created before any window is built; the preview branches return without Run, so no
        // message loop starts and no window appears.
        var app = new Application();
        if (args.Length == 1 && args[0] == "--preview-settings")
        {
            // Preview mode skips the update check, and the window is never shown, so Loaded does
            // not fire either.
            var launcher = new Launcher(true);
            var dialog = launcher.CreateSettings(true);
            // The panel is laid out at 434×384, which is the 490×440 dialog minus the 28-unit
            // margin on each side.
            dialog.Measure(new Size(490, 440));
            dialog.Arrange(new Rect(0, 0, 490, 440));
            dialog.UpdateLayout();
            var panel = (StackPanel)dialog.Content;
            panel.Background = dialog.Background;
            panel.Width = 434;
            panel.Measure(new Size(434, 384));
            panel.Arrange(new Rect(0, 0, 434, 384));
            panel.UpdateLayout();
            // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
            // laid-out size exactly.
            var bitmap = new RenderTargetBitmap(434, 384, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(panel);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var output = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-preview.png")))
                encoder.Save(output);
            return;
        }

        if (args.Length == 1 && args[0] == "--preview")
        {
            // The render is 640 tall instead of the window's 670; the grid is measured and
            // arranged at that size, and its star row absorbs the difference.
            var launcher = new Launcher(true);
            launcher.Width = 1060;
            launcher.Height = 640;
            launcher.Measure(new Size(1060, 640));
            launcher.Arrange(new Rect(0, 0, 1060, 640));
            launcher.UpdateLayout();
            var grid = (Grid)launcher.Content;
            grid.Background = launcher.Background;
            grid.Width = 1060;
            grid.Height = 640;
            grid.Measure(new Size(1060, 640));
            grid.Arrange(new Rect(0, 0, 1060, 640));
            grid.UpdateLayout();
            var bitmap = new RenderTargetBitmap(1060, 640, 96, 96, PixelFormats.Pbgra32);
            // Only the content grid is rendered, so the image has no window frame; the grid's
            // background was set first so that pixels are not left transparent.
            bitmap.Render(grid);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var output = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview.png")))
                encoder.Save(output);
            return;
        }

        // Normal start: shows the launcher and runs the message loop until it closes.
        app.Run(new Launcher(false));
    }
}
