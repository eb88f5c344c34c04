using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

// Runs the first commit's own SharpUnit test cases (src/*_Test.cs) through the SharpUnit stand-in.
public class SharpUnitTestCases : GameTest
{
    [Fact]
    public void FirstCommitTestCasesPass()
    {
        InstallShippedAssets();

        var game = Assembly.Load("Assembly-CSharp");
        var cases = SharpUnit.TestRunner.TestCases(game).FindAll(t => t.Name != "Achievements_Test");
        var failures = new System.Collections.Generic.List<string>();
        foreach (var type in cases) failures.AddRange(SharpUnit.TestRunner.Run(type));

        Assert.True(failures.Count == 0,
            "SharpUnit test cases run: " + string.Join(", ", cases.ConvertAll(t => t.Name)) +
            "\n" + failures.Count + " failure(s):\n" + string.Join("\n", failures));
    }

    [Fact(Skip = "Achievements_Test reads the achievements data file (achievements.ms in the streaming assets), which no commit ships: the game now defines its achievements in AchievementSystem")]
    public void AchievementsTestCase() { }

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
