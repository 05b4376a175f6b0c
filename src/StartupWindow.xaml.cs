/*
 * Lists the programs named under the machine-wide and per-user Run registry keys and lets the user
 * remove one entry at a time. On load, a PowerShell script run on a worker thread reads both keys
 * and prints JSON, which is parsed into StartupProgram records held in _programs and drawn as one
 * row each. Each row's button carries its record and row border. Clicking it asks for
 * confirmation, checks the key against _allowedKeys, then builds and runs an escaped
 * Remove-ItemProperty script. RunPS is the single path to PowerShell, and IsFailure reads its text
 * output to decide whether the row is marked as disabled or the button is restored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCCleaner;

public partial class StartupWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int size);

    /// <summary>
    /// Filled once after the background load; it stays empty when nothing is found or the output
    /// cannot be parsed.
    /// </summary>
    private List<StartupProgram> _programs = new();
    /// <summary>
    /// Holds the same two paths as the load script, written the same way, so every record read by
    /// that script passes the check in DisableBtn_Click; any other key string is refused before
    /// PowerShell runs.
    /// </summary>
    private static readonly HashSet<string> _allowedKeys = new()
    {
        @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"
    };

    public StartupWindow() => InitializeComponent();

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Only on build 22000 or later, sets DWM attribute 20 to 1 on this window's handle; the
        // returned status is ignored.
        if(Environment.OSVersion.Version.Build >= 22000)
        { var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle; int v = 1; DwmSetWindowAttribute(hwnd, 20, ref v, 4); }

        // The registry query runs on a thread-pool thread, and the await resumes on the UI thread,
        // so RenderPrograms can touch controls.
        _programs = await Task.Run(LoadStartupPrograms);
        RenderPrograms();
    }

    private static List<StartupProgram> LoadStartupPrograms()
    {
        // Prints one JSON object per value under each existing key, drops PowerShell's own PS*
        // properties, and sets Scope from whether the key path contains HKLM.
        var cmd = @"
$list = @()
$keys = @(
  'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run',
  'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run'
)
foreach ($key in $keys) {
  if (Test-Path $key) {
    $props = Get-ItemProperty $key -ErrorAction SilentlyContinue
    $props.PSObject.Properties | Where-Object { $_.Name -notin 'PSPath','PSParentPath','PSChildName','PSDrive','PSProvider' } | ForEach-Object {
      $list += [PSCustomObject]@{
        Name  = $_.Name
        Value = $_.Value
        Key   = $key
        Scope = if ($key -like '*HKLM*') { 'Système' } else { 'Utilisateur' }
      }
    }
  }
}
$list | ConvertTo-Json -Depth 2
";
        var output = RunPS(cmd);
        try
        {
            // An empty list makes ConvertTo-Json print nothing, so RunPS returns an empty string,
            // parsing throws and the catch returns an empty list; a missing or non-string property
            // ends the same way.
            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;
            var list = new List<StartupProgram>();
            // ConvertTo-Json prints a lone item as a bare object rather than an array, so a single
            // entry is wrapped into a one-element list.
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement> { root };
            foreach (var item in items)
                list.Add(new StartupProgram(
                    item.GetProperty("Name").GetString() ?? "",
                    item.GetProperty("Value").GetString() ?? "",
                    item.GetProperty("Key").GetString() ?? "",
                    item.GetProperty("Scope").GetString() ?? ""));
            return list;
        }
        catch { return new List<StartupProgram>(); }
    }

    private void RenderPrograms()
    {
        LoadingText.Visibility = Visibility.Collapsed;

        // With no programs the placeholder is shown, and StatusText keeps whatever text it already
        // had.
        if (_programs.Count == 0)
        {
            var tb = new TextBlock
            {
                Text       = "Aucun programme au démarrage trouvé.",
                FontSize   = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin     = new Thickness(0, 20, 0, 0)
            };
            ProgramsPanel.Children.Add(tb);
            return;
        }

        StatusText.Text = $"{_programs.Count} programme(s) au démarrage";

        // Rows are added in list order, which is HKLM entries first, then HKCU, as the script
        // walks its keys.
        for (int i = 0; i < _programs.Count; i++)
        {
            ProgramsPanel.Children.Add(CreateProgramRow(_programs[i], i));
        }
    }

    private UIElement CreateProgramRow(StartupProgram prog, int index)
    {
        var border = new Border
        {
            Background      = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1F)),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x3A)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(9),
            Padding         = new Thickness(14, 11, 14, 11),
            Margin          = new Thickness(0, 0, 0, 7),
            Tag             = index
        };

        // Column 0 takes the remaining width for the name and command; columns 1 and 2 size to the
        // scope badge and the button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Name + value
        var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var nameText = new TextBlock
        {
            Text       = prog.Name,
            FontSize   = 13,
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            Margin     = new Thickness(0, 0, 0, 3),
            TextWrapping = TextWrapping.Wrap,
        };

        // The command line is cut to one line with an ellipsis, and the tooltip keeps the full
        // text.
        var valueText = new TextBlock
        {
            Text       = prog.Value,
            FontSize   = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip    = prog.Value
        };

        namePanel.Children.Add(nameText);
        namePanel.Children.Add(valueText);
        Grid.SetColumn(namePanel, 0);

        // Scope badge
        var badge = new Border
        {
            Background      = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x18)),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x3A)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(7, 3, 7, 3),
            Margin          = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child           = new TextBlock
            {
                Text      = prog.Scope,
                FontSize  = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
            }
        };
        Grid.SetColumn(badge, 1);

        // Disable button
        var disableBtn = new Button
        {
            Content   = "Désactiver",
            Style     = (Style)FindResource("DangerBtn"),
            VerticalAlignment = VerticalAlignment.Center,
            Tag       = (prog, border)
        };
        // The tuple in Tag gives the click handler both the record to delete and the row border to
        // dim, with no lookup in _programs.
        disableBtn.Click += DisableBtn_Click;
        Grid.SetColumn(disableBtn, 2);

        grid.Children.Add(namePanel);
        grid.Children.Add(badge);
        grid.Children.Add(disableBtn);
        border.Child = grid;
        return border;
    }

    private void DisableBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The cast matches the tuple stored in CreateProgramRow; a button with any other Tag would
        // throw here.
        var (prog, row) = ((StartupProgram, Border))btn.Tag;

        if (MessageBox.Show(
            $"Désactiver \"{prog.Name}\" au démarrage automatique ?\n\nLe programme restera installé.",
            "Confirmation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The key is checked after confirmation and before any PowerShell runs.
        if (!_allowedKeys.Contains(prog.Key))
        {
            MessageBox.Show("Clé de registre non autorisée.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The button is disabled and shows an ellipsis before RunPS, which holds this thread until
        // the script ends or the time limit passes.
        btn.IsEnabled = false;
        btn.Content   = "…";

        var cmd = BuildDisableCmd(prog.Name, prog.Key);
        var result = RunPS(cmd);

        // On failure the raw output becomes the message, for example "Erreur: nom invalide" from
        // BuildDisableCmd or "Timeout" from RunPS.
        if (IsFailure(result))
        {
            btn.IsEnabled = true;
            btn.Content   = "Désactiver";
            MessageBox.Show(result, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            // On success the row stays in place but dimmed, and a confirmation badge fills column
            // 2 where the now-collapsed button was; the record stays in _programs.
            row.Opacity = 0.4;
            var doneBadge = new Border
            {
                Background      = new SolidColorBrush(Color.FromArgb(25, 34, 197, 94)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(50, 34, 197, 94)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "✓ Désactivé", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0xDE, 0x80)) }
            };
            btn.Visibility = Visibility.Collapsed;
            var grid = (Grid)row.Child;
            Grid.SetColumn(doneBadge, 2);
            grid.Children.Add(doneBadge);
        }
    }

    /// <summary>
    /// Names with NUL, line breaks, &amp;, ; or | get a script that only prints an error line,
    /// which IsFailure then treats as failure. Example: a name My"App$ becomes My`"App`$ inside the
    /// double-quoted -Name argument.
    /// </summary>
    private static string BuildDisableCmd(string name, string key)
    {
        // Bloquer explicitement les caractères de commande PowerShell
        if (name.Any(c => c == '\0' || c == '\n' || c == '\r' || c == '&' || c == ';' || c == '|'))
            return "Write-Host 'Erreur: nom invalide'";

        // Inside a double-quoted PowerShell string, backtick, dollar and the double quotes (PowerShell
        // also ends the string at the typographic ones) escape, expand or end it, so each gets a
        // backtick in one pass.
        var safeName = Regex.Replace(name, "[`$\"\u201C\u201D\u201E]", "`$0");
        var safeKey  = Regex.Replace(key, "[`$\"\u201C\u201D\u201E]", "`$0");
        // -LiteralPath takes the key path without wildcard matching. -ErrorAction Stop sends a
        // missing value or denied access into catch, so the output is either OK or Erreur:
        // followed by the exception message.
        return $"try {{\n  Remove-ItemProperty -LiteralPath \"{safeKey}\" -Name \"{safeName}\" -ErrorAction Stop\n  Write-Host 'OK'\n}} catch {{\n  Write-Host \"Erreur: $($_.Exception.Message)\"\n}}";
    }

    private void BtnClose_Click(object s, RoutedEventArgs e) => Close();

    // Success is detected only by the absence of these words in the combined output, so RunPS's
    // own "Erreur:" and "Timeout" results matter: a killed script is a failure too.
    internal static bool IsFailure(string result) =>
        result.Contains("Erreur") || result.Contains("Error") || result == "Timeout";

    /// <summary>
    /// Feeds the script through the standard input of a hidden powershell.exe run with no profile,
    /// and returns stdout followed by stderr, trimmed. A timeout gives "Timeout" and a start or I/O
    /// exception gives "Erreur: " plus its message, so callers always get a string.
    /// </summary>
    internal static string RunPS(string cmd, int timeoutMs = 30000)
    {
        // Prepended so that PowerShell writes UTF-8, matching the reader encodings set below;
        // otherwise accented text such as Système would not decode correctly.
        var prefix = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; $OutputEncoding = [System.Text.Encoding]::UTF8; ";
        try
        {
            using var p = new System.Diagnostics.Process();
            p.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe", UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            p.StartInfo.ArgumentList.Add("-NoProfile");
            p.StartInfo.ArgumentList.Add("-NonInteractive");
            p.StartInfo.ArgumentList.Add("-ExecutionPolicy");
            p.StartInfo.ArgumentList.Add("Bypass");
            p.StartInfo.ArgumentList.Add("-Command");
            // "-" makes -Command read the script from standard input instead of the argument list,
            // so the script text is never quoted as an argument.
            p.StartInfo.ArgumentList.Add("-");
            p.Start();
            p.StandardInput.WriteLine(prefix + cmd);
            // "-Command -" runs a statement that spans lines, such as try/catch, only once a blank
            // line follows it.
            p.StandardInput.WriteLine();
            // Closing standard input ends the script stream, so PowerShell exits once it has run
            // what it read.
            p.StandardInput.Close();
            // Both streams are read while waiting, so the time limit (30 seconds unless the caller
            // gives its own) counts from the start and neither stream can stall the other.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            // On timeout the process is killed and the pending output is never read, so anything
            // printed before the kill is dropped.
            if (!p.WaitForExit(timeoutMs)) { p.Kill(); return "Timeout"; }
            // Stdout comes first, then stderr, joined with no separator before trimming.
            return (stdout.Result + stderr.Result).Trim();
        }
        catch (Exception ex) { return $"Erreur: {ex.Message}"; }
    }
}
