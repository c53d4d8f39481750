/*
 * Tests the Foundation wrappers: strings and URLs converted from and to .NET text, a mutable
 * dictionary and an array read through collection interfaces, numbers read as nullable booleans,
 * URL requests and their headers, user defaults, and the documents folder. The helper Text reads
 * any object as a string through its native pointer. The helper Defaults runs the defaults command
 * and fails the test on a nonzero exit.
 */
using Eltador.MacInterop;
using Xunit;
using static Eltador.MacInterop.ObjectiveC;

namespace MacInterop.Tests;

public class FoundationTests
{
    [Fact]
    public void StringRoundTripsNonAsciiText()
    {
        Foundation.String text = "Grüße, 世界 ✓";
        Assert.Equal("Grüße, 世界 ✓", (string)text);
    }

    [Fact]
    public void UrlFromText()
    {
        Foundation.Url url = "https://example.com/path?query=1";
        Assert.Equal("https://example.com/path?query=1", url.ToString());
    }

    [Fact]
    public void UrlIsReadableOnlyForReadableFile()
    {
        // GetTempFileName creates an empty file, so the URL points at an existing file until the
        // file is deleted.
        var path = Path.GetTempFileName();
        try
        {
            Assert.True(((Foundation.Url)("file://" + path)).IsReadable);
        }
        finally
        {
            File.Delete(path);
        }
        Assert.False(((Foundation.Url)("file://" + path)).IsReadable);
    }

    [Fact]
    public void MutableDictionarySetsReplacesAndRemoves()
    {
        var dictionary = new Foundation.MutableDictionary();
        dictionary["a"] = (Foundation.String)"1";
        dictionary["b"] = (Foundation.String)"2";
        // Setting "a" again replaces its value, so the count stays at 2.
        dictionary["a"] = (Foundation.String)"3";
        Assert.Equal(2, dictionary.Count);
        // Keys and values come back in no fixed order, so each is sorted before the comparison.
        Assert.Equal(["a", "b"], dictionary.Keys.Order());
        Assert.Equal(["2", "3"], dictionary.Values.Select(Text).Order());
        Assert.Equal(["a=3", "b=2"], dictionary.Select(e => e.Key + "=" + Text(e.Value)).Order());
        Assert.True(dictionary.TryGetValue("a", out var value));
        Assert.Equal("3", Text(value));

        // Assigning null removes the key rather than storing a null value. After that the indexer
        // throws KeyNotFoundException, while TryGetValue returns false with a null value.
        dictionary["a"] = null;
        Assert.Equal(1, dictionary.Count);
        Assert.False(dictionary.ContainsKey("a"));
        Assert.True(dictionary.ContainsKey("b"));
        Assert.False(dictionary.TryGetValue("a", out value));
        Assert.Null(value);
        Assert.Throws<KeyNotFoundException>(() => dictionary["a"]);
    }

    [Fact]
    public void ArrayCountsIndexesAndEnumerates()
    {
        var dictionary = new Foundation.MutableDictionary();
        dictionary["x"] = (Foundation.String)"1";
        dictionary["y"] = (Foundation.String)"2";
        var keys = Foundation.Array.FromPointer(objc_msgSend(dictionary, "allKeys"));
        Assert.Equal(2, keys.Count);
        // The indexer and ToArray give the same element at the same index.
        Assert.Equal(keys[1], keys.ToArray()[1]);
        Assert.Equal(["x", "y"], keys.Select(k => Foundation.String.FromPointer(k).ToString()).Order());
        // An index at the count or below zero throws IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => keys[2]);
        Assert.Throws<IndexOutOfRangeException>(() => keys[-1]);
    }

    [Fact]
    public void NumberToBool()
    {
        Assert.True((bool?)Foundation.Number.FromPointer(objc_msgSend(Foundation.Number.Class, "numberWithBool:", true)));
        Assert.False((bool?)Foundation.Number.FromPointer(objc_msgSend(Foundation.Number.Class, "numberWithBool:", false)));
        // A null pointer converts to a null bool.
        Assert.Null((bool?)Foundation.Number.FromPointer(0));
    }

    [Fact]
    public void UrlRequestsFromTextUrlAndUri()
    {
        Assert.Equal("https://example.com/a", new Foundation.UrlRequest("https://example.com/a").Url.ToString());
        Assert.Equal("https://example.com/b", new Foundation.UrlRequest((Foundation.Url)"https://example.com/b").Url.ToString());
        Assert.Equal("https://example.com/c", new Foundation.UrlRequest(new Uri("https://example.com/c")).Url.ToString());
    }

    [Fact]
    public void MutableCopyTakesHeaders()
    {
        // MutableCopy gives a request whose headers can be changed. AddValue appends to an
        // existing header with a comma, so Accept reads text/plain,text/html.
        var request = new Foundation.UrlRequest("https://example.com/").MutableCopy();
        request.SetValue("Accept", "text/plain");
        request.AddValue("Accept", "text/html");
        request.SetValue("X-One", "1");
        Assert.Equal("https://example.com/", request.Url.ToString());
        Assert.Equal("text/plain,text/html", request.ValueForKey("Accept").ToString());
        var headers = request.AllHTTPHeaderFields;
        // The two Accept values share one field, so only two headers remain.
        Assert.Equal(2, headers.Count);
        Assert.Equal("1", Text(headers["X-One"]));
    }

    [Fact]
    public void StageManagerFollowsTheDefaultsTool()
    {
        // GNUstep's defaults tool writes a boolean YES as <*BY> (macOS's takes -bool YES).
        Defaults("write", "com.apple.WindowManager", "GloballyEnabled", "<*BY>");
        Assert.True(Foundation.UserDefaults.IsStageManagerEnabled());
        Defaults("delete", "com.apple.WindowManager", "GloballyEnabled");
        Assert.False(Foundation.UserDefaults.IsStageManagerEnabled());
    }

    [Fact]
    public void DocumentsUrlIsTheUsersDocumentsFolder()
    {
        var documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        // The URL is turned into a local path and its trailing slash is trimmed before the
        // comparison.
        Assert.Equal(documents, new Uri(Foundation.FileManager.Default.DocumentsUrl.ToString()).LocalPath.TrimEnd('/'));
    }

    private static string Text(ObjectiveC.Object value)
        => Foundation.String.FromPointer(ExportedClassTests.Pointer(value)).ToString();

    private static void Defaults(params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start("defaults", arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
