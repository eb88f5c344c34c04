using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Editor popup for the settings of the track being edited: number of laps, environment, and
/// whether items are on in a test ride. OK applies them (TrackEditor.TrackSettings) and switches
/// the editor to the chosen environment; Cancel leaves them as they were.
/// </summary>
public class TrackEditorTrackOptionsPopup : Popup
{
    const int minLaps = 1;
    const int maxLaps = 10;

    [SerializeField]
    private UIInput lapsInput;

    [SerializeField]
    private UIPopupList environmentList;

    [SerializeField]
    private UIToggle showItemsToggle;

    /// <summary>
    /// The environments offered, in list order.
    /// </summary>
    [SerializeField]
    private string[] environments = { "redwoodforest", "junkyard", "stadium", "desert", "favela" };

    private TrackEditor trackEditor;
    private readonly List<string> environmentNames = new List<string>();

    public void Init(TrackEditor trackEditor)
    {
        this.trackEditor = trackEditor;
        TrackEditor.TrackSettings settings = trackEditor.trackSettings;

        lapsInput.value = settings.laps.ToString();

        environmentNames.Clear();
        environmentList.items.Clear();
        foreach (string environment in environments)
        {
            string environmentName = Environments.GetName(environment);
            environmentNames.Add(environmentName);
            environmentList.items.Add(environmentName);
        }
        int current = Array.IndexOf(environments, settings.environment);
        environmentList.value = current >= 0 ? environmentNames[current] : Environments.GetName(settings.environment);

        showItemsToggle.value = settings.showItems;
    }

    private void OnClickOk()
    {
        TrackEditor.TrackSettings settings = trackEditor.trackSettings;

        int laps;
        if (int.TryParse(lapsInput.value, out laps))
        {
            settings.laps = Mathf.Clamp(laps, minLaps, maxLaps);
        }

        int environmentIndex = environmentNames.IndexOf(environmentList.value);
        if (environmentIndex >= 0)
        {
            settings.environment = environments[environmentIndex];
        }

        settings.showItems = showItemsToggle.value;
        settings.Save();
        trackEditor.UpdateEnvironment();

        OnClickBack();
    }

    private void OnClickCancel()
    {
        OnClickBack();
    }
}
