/*
 * Checks that setting IsSelected to true raises PropertyChanged once, and that assigning the same
 * value again raises nothing further.
 */
using System.Collections.Generic;
using Xunit;

namespace PCCleaner.Tests;

public class CleanupTaskTests
{
    [Fact]
    public void IsSelected_NotifiesOnlyWhenItsValueChanges()
    {
        var task = new CleanupTask { Id = "t", Name = "T", Command = "Write-Host 'OK'" };
        var changed = new List<string?>();
        task.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        task.IsSelected = true;
        task.IsSelected = true;

        Assert.Equal(new[] { "IsSelected" }, changed);
        Assert.True(task.IsSelected);
    }
}
