/*
 * Shows three fixed cleanup tasks in a list and runs the selected ones as PowerShell commands, one
 * after another, then reports every problem together in one warning box. The list is bound to
 * _tasks in the constructor, so the click handler filters the same objects whose IsSelected the
 * list changes. A task that needs elevation is skipped with a message when the process is not
 * privileged. The other tasks run through StartupWindow.RunPS on a worker thread, and
 * StartupWindow.IsFailure decides which results count as failures. The startup button opens
 * StartupWindow as a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PCCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// List order is run order. The temp and recycle bin commands pass SilentlyContinue, so locked
    /// or missing items do not stop them. The DNS command has no such flag and is the only task
    /// marked RequiresAdmin.
    /// </summary>
    private readonly List<CleanupTask> _tasks = new()
    {
        new CleanupTask
        {
            Id          = "temp",
            Name        = "Fichiers temporaires",
            Description = "Vide le dossier TEMP de l'utilisateur. Les fichiers en cours d'utilisation sont conservés.",
            Command     = "Get-ChildItem -LiteralPath $env:TEMP -Force -ErrorAction SilentlyContinue | Remove-Item -Recurse -Force -ErrorAction SilentlyContinue"
        },
        new CleanupTask
        {
            Id          = "recyclebin",
            Name        = "Corbeille",
            Description = "Vide la corbeille de tous les lecteurs.",
            Command     = "Clear-RecycleBin -Force -ErrorAction SilentlyContinue"
        },
        new CleanupTask
        {
            Id            = "dns",
            Name          = "Cache DNS",
            Description   = "Vide le cache de résolution DNS (droits administrateur requis).",
            RequiresAdmin = true,
            Command       = "Clear-DnsClientCache"
        }
    };

    public MainWindow()
    {
        InitializeComponent();
        // Binding the list object itself keeps the selection state on these task instances.
        TasksList.ItemsSource = _tasks;
    }

    private async void BtnClean_Click(object sender, RoutedEventArgs e)
    {
        // ToList fixes the selection before any await, so the run does not depend on what is
        // ticked later.
        var selected = _tasks.Where(t => t.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Aucune tâche sélectionnée.";
            return;
        }

        // While the awaits below hand control back to the UI, the disabled button stops a second
        // run from starting on top of this one.
        BtnClean.IsEnabled = false;
        var ran      = 0;
        var failures = new List<string>();

        foreach (var task in selected)
        {
            // Without elevation the command could only fail, so the task is reported, not run.
            if (task.RequiresAdmin && !Environment.IsPrivilegedProcess)
            {
                failures.Add($"{task.Name} : droits administrateur requis.");
                continue;
            }

            StatusText.Text = $"En cours : {task.Name}…";
            // Each command spawns PowerShell, so it runs off the UI thread with the task's own
            // time limit.
            var result = await Task.Run(() => StartupWindow.RunPS(task.Command, task.TimeoutMs));
            // ran counts tasks that were started, including failed ones, but not skipped admin
            // tasks. For example, running all three tasks without elevation gives ran = 2 and one
            // failure entry.
            ran++;

            if (StartupWindow.IsFailure(result))
                failures.Add($"{task.Name} : {result}");
        }

        // The summary overwrites the last progress message.
        BtnClean.IsEnabled = true;
        StatusText.Text    = $"{ran} tâche(s) exécutée(s)";

        // Admin skips and command failures share one box, with a blank line between entries.
        if (failures.Count > 0)
            MessageBox.Show(
                string.Join("\n\n", failures),
                "Nettoyage incomplet",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
    }

    /// <summary>
    /// ShowDialog keeps this window blocked until the startup dialog closes.
    /// </summary>
    private void BtnStartup_Click(object sender, RoutedEventArgs e) =>
        new StartupWindow { Owner = this }.ShowDialog();
}
