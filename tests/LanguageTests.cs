/*
 * Reads the English dictionary 1033.xaml from a src folder beside the test binaries and checks
 * that each key the main window looks up, through TryFindResource in code or DynamicResource in
 * markup, is defined there.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class LanguageTests
{
    [Fact]
    public void EveryTextKeyIsInTheEnglishDictionary()
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        string src = Path.Combine(AppContext.BaseDirectory, "src");
        var defined = XDocument.Load(Path.Combine(src, "MultiLang", "1033.xaml")).Root
            .Elements().Select(e => (string)e.Attribute(x + "Key")).ToHashSet();

        var code = File.ReadAllText(Path.Combine(src, "MainWindow.xaml.cs"));
        var view = File.ReadAllText(Path.Combine(src, "MainWindow.xaml"));
        var used = Regex.Matches(code, "TryFindResource\\(\"(\\w+)\"\\)")
            .Concat(Regex.Matches(view, "\\{DynamicResource (\\w+)\\}"))
            .Select(m => m.Groups[1].Value).ToList();

        // Adding or dropping a distinct key changes this count of 15 and fails the test.
        Assert.Equal(15, used.Distinct().Count());
        Assert.All(used, key => Assert.Contains(key, defined));
    }
}
