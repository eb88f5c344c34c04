using System.IO;
using UnityEngine;
using Xunit;

// The track editor's menu, reached from the main menu the way the game enters the editor.
public class EditorMenuTests : GameTest
{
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
    public void ThePalettesPickATriggerAndAnItem()
    {
        var menu = OpenEditor();
        var errors = 0;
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
}
