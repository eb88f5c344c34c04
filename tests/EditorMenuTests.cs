/*
 * Each test starts the game, waits for the main menu, enters the editor scene through
 * TrackEditor.EditTrack and takes the editor menu from the top of the menu stack. It then drives
 * that menu with direct calls, UI click notifications or simulated mouse input and checks the
 * files in its track folder, the palette buttons or the camera.
 */
using System.IO;
using UnityEngine;
using Xunit;

// The track editor's menu, reached from the main menu the way the game enters the editor.
public class EditorMenuTests : GameTest
{
    /// <summary>
    /// Fails the test unless the main menu comes up, the editor scene finishes loading within its
    /// limit and, after 30 settling frames, the top menu is a TrackEditorMenu.
    /// </summary>
    TrackEditorMenu OpenEditor()
    {
        StartGame();
        Assert.True(FrameLoop.RunUntil(() => IsMainMenuUp, 2000));
        TrackEditor.EditTrack();
        Assert.True(FrameLoop.RunUntil(() => !SceneLoader.isLoading, 600));
        FrameLoop.Run(30);
        return Assert.IsType<TrackEditorMenu>(MenuSystem.instance.Peek());
    }

    [Fact]
    public void TheTitleTypedIntoTheTitleBoxNamesTheSavedTrack()
    {
        var menu = OpenEditor();
        menu.titleInput.value = "Hill";
        menu.OnClickSave();
        FrameLoop.Run(30);
        Assert.True(File.Exists(Path.Combine(TrackEditorMenu.trackDir, "Hill.track")));
    }

    [Fact]
    public void SavingASavedTrackUnderAnotherTracksNameLeavesThatTrackAlone()
    {
        var menu = OpenEditor();
        var other = Path.Combine(TrackEditorMenu.trackDir, "Other.track");
        File.WriteAllText(other, "other");
        // Removing Mine.track makes the first save write a new file; the second save, retitled
        // "Other", must leave Other.track's "other" text unchanged.
        File.Delete(Path.Combine(TrackEditorMenu.trackDir, "Mine.track"));
        menu.titleInput.value = "Mine";
        menu.OnClickSave();
        menu.titleInput.value = "Other";
        menu.OnClickSave();
        FrameLoop.Run(30);
        Assert.Equal("other", File.ReadAllText(other));
    }

    [Fact]
    public void ThePalettesPickATriggerAndAnItem()
    {
        var menu = OpenEditor();
        var errors = 0;
        // Counts error logs during the clicks; the finally block unhooks the handler so it cannot
        // count logs from later tests.
        Application.LogCallback log = (text, trace, type) => { if (type == LogType.Error) errors++; };
        Application.logMessageReceived += log;
        try
        {
            menu.OnClickTriggerTool();
            FrameLoop.Run(5);
            UICamera.Notify(menu.triggerButtons[1].gameObject, "OnClick", null);
            Assert.Equal(Color.green, menu.triggerButtons[1].GetComponentInChildren<UIButton>().defaultColor);

            menu.OnClickItemTool();
            FrameLoop.Run(5);
            Assert.True(menu.itemButtons[0].GetComponentInChildren<UIButton>().isEnabled);
            UICamera.Notify(menu.itemButtons[0].gameObject, "OnClick", null);
        }
        finally { Application.logMessageReceived -= log; }
        Assert.Equal(0, errors);
    }

    // The editor's hint: a drag with the middle mouse button pans the camera (the track follows the mouse).
    [Fact]
    public void ADragWithTheMiddleButtonPansTheCamera()
    {
        OpenEditor();
        var camera = Object.FindObjectOfType<TrackEditor>().camera.transform;
        float x = camera.position.x;
        Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2);
        Input.SetMouseButton(2, true);
        FrameLoop.Step();
        Input.mousePosition -= new Vector3(200, 0);
        FrameLoop.Run(2);
        Input.SetMouseButton(2, false);
        FrameLoop.Step();
        // Press at the screen centre, move 200 pixels left over two frames, then release; the
        // margin of 1 allows for small camera drift.
        Assert.True(camera.position.x > x + 1); // the mouse went left, the camera right
    }
}
