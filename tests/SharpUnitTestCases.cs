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

        var game = Assembly.Load("Assembly-CSharp");
        var cases = SharpUnit.TestRunner.TestCases(game).FindAll(t => t.Name != "Achievements_Test");
        var failures = new System.Collections.Generic.List<string>();
        foreach (var type in cases) failures.AddRange(SharpUnit.TestRunner.Run(type));

        Assert.True(cases.Count > 0, "No SharpUnit test case found");
        Assert.True(failures.Count == 0,
            "SharpUnit test cases run: " + string.Join(", ", cases.ConvertAll(t => t.Name)) +
            "\n" + failures.Count + " failure(s):\n" + string.Join("\n", failures));
    }

    // Achievements_Test reads the shipped achievements data (achievements.ms, installed with the game's data).
    [Fact]
    public void AchievementsTestCase()
    {
        var failures = SharpUnit.TestRunner.Run(typeof(Achievements_Test));
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

}
