/*
 * Holds one cleanup step: id, name, command string, admin flag and a default 120000 ms timeout are
 * fixed at creation, while IsSelected can change and raises PropertyChanged.
 */
using System.ComponentModel;
namespace PCCleaner;public class CleanupTask:INotifyPropertyChanged{public required string Id{get;init;}public required string Name{get;init;}public string Description{get;init;}="";public bool RequiresAdmin{get;init;}public required string Command{get;init;}public int TimeoutMs{get;init;}=120000;private bool _isSelected;public bool IsSelected{get=>_isSelected;set{if(_isSelected==value)return;_isSelected=value;Notify(nameof(IsSelected));}}
/// <summary>
/// The IsSelected setter calls Notify only when the value actually changes.
/// </summary>
public event PropertyChangedEventHandler? PropertyChanged;private void Notify(string p){PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(p));}}
