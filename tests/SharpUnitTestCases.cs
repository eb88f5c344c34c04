using System;
using System.IO;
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

        var game = Assembly.Load("Assembly-CSharp");
        var cases = SharpUnit.TestRunner.TestCases(game);
        var failures = SharpUnit.TestRunner.RunAll(game);

        Assert.True(failures.Count == 0,
            "SharpUnit test cases run: " + string.Join(", ", cases.ConvertAll(t => t.Name)) +
            "\n" + failures.Count + " failure(s):\n" + string.Join("\n", failures));
    }
}
