/*
 * Checks App.xaml by walking up from the test output directory until a folder holding src/App.xaml
 * is found. It then checks that StartupUri names an existing file under src and that some element
 * declares x:Key DangerBtn.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace PCCleaner.Tests;

public class AppXamlTests
{
    /// <summary>
    /// x:Key is in the XAML language namespace, so the lookup must use this qualified name.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void AppXaml_StartsAnExistingWindowAndDefinesDangerBtn()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "App.xaml"))) dir = dir.Parent;
        Assert.NotNull(dir);
        var src = Path.Combine(dir!.FullName, "src");
        var app = XDocument.Load(Path.Combine(src, "App.xaml")).Root!;

        Assert.True(File.Exists(Path.Combine(src, (string)app.Attribute("StartupUri")!)));
        Assert.Contains(app.Descendants(), el => (string?)el.Attribute(X + "Key") == "DangerBtn");
    }
}
