using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

// Runs the first commit's own SharpUnit test cases (src/*_Test.cs) through the SharpUnit stand-in.
public class SharpUnitTestCases
{
    [Fact]
    public void FirstCommitTestCasesPass()
    {
        var root = Path.Combine(Path.GetTempPath(), "sharpunit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("UNITY_DATA_ROOT", root);

        // The engine's frame loop, reset to a blank start if the engine stand-in has one.
        var frameLoop = typeof(UnityEngine.Object).Assembly.GetType("UnityEngine.FrameLoop");
        var reset = frameLoop == null ? null : frameLoop.GetMethod("Reset", Type.EmptyTypes);
        if (reset != null) reset.Invoke(null, null);

        InstallShippedAssets();

        var game = Assembly.Load("Assembly-CSharp");
        var cases = SharpUnit.TestRunner.TestCases(game);
        var failures = SharpUnit.TestRunner.RunAll(game);

        Assert.True(failures.Count == 0,
            "SharpUnit test cases run: " + string.Join(", ", cases.ConvertAll(t => t.Name)) +
            "\n" + failures.Count + " failure(s):\n" + string.Join("\n", failures));
    }

    // The test cases expect an installed game: the package's "assets/" entries (the shipped
    // streaming assets) unpacked beside streamingAssetsPath, as InstallAssets does on first start.
    static void InstallShippedAssets()
    {
        var package = UnityEngine.Application.dataPath;
        if (!File.Exists(package)) return;
        var target = Path.GetDirectoryName(Path.GetFullPath(UnityEngine.Application.streamingAssetsPath).TrimEnd('/', '\\'));
        using (var zip = ZipFile.OpenRead(package))
            foreach (var entry in zip.Entries)
            {
                if (!entry.FullName.StartsWith("assets/", StringComparison.Ordinal) || entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                var file = Path.GetFullPath(Path.Combine(target, entry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                entry.ExtractToFile(file, true);
            }
    }
}
