/*
 * Preview menu where three buttons pick the sign annotation type passed to the scene's
 * TrackPreview. The chosen button shows the yellow sprite and the others the plain one. Back
 * reloads the menu scene and then restores the stashed menus and popups.
 */
using UnityEngine;
using TMPro;

public class PreviewTrackMenu : Menu {
    [SerializeField]
    private UIImageButton greenButton;
    [SerializeField]
    private UIImageButton blueButton;
    [SerializeField]
    private UIImageButton redButton;

    private TrackPreview preview;
    private UIPanel panel;

    protected override void Start () {
        // The preview must be found here before ChangeSignType calls it.
        preview = FindObjectOfType<TrackPreview> ();
        panel = GetComponent<UIPanel> ();
        ChangeSignType (Annotations.AnnotationType.Green);
        base.Start ();
    }

    private void ChangeSignType (Annotations.AnnotationType type) {
        preview.SetSignType (type);

        string normal = "btn_square_01";
        string active = "btn_squareYellow_01";

        // Both normal and hover sprites are set, so hovering does not show the old look.
        greenButton.normalSprite = greenButton.hoverSprite = type == Annotations.AnnotationType.Green ? active : normal;
        blueButton.normalSprite = blueButton.hoverSprite = type == Annotations.AnnotationType.Blue ? active : normal;
        redButton.normalSprite = redButton.hoverSprite = type == Annotations.AnnotationType.Red ? active : normal;

        ForceUpdateButtonImage (greenButton);
        ForceUpdateButtonImage (blueButton);
        ForceUpdateButtonImage (redButton);
    }

    /// <summary>
    /// Flipping isEnabled and restoring it leaves the value unchanged; it is used to make the
    /// button show its new sprite.
    /// </summary>
    private void ForceUpdateButtonImage (UIImageButton button) {
        bool isEnabled = button.isEnabled;
        button.isEnabled = !isEnabled;
        button.isEnabled = isEnabled;
    }

    /// <summary>
    /// Select maps to Green, Add to Blue and Remove to Red.
    /// </summary>
    private void OnClickSelect () {
        ChangeSignType (Annotations.AnnotationType.Green);
    }
    private void OnClickAdd () {
        ChangeSignType (Annotations.AnnotationType.Blue);
    }
    private void OnClickRemove () {
        ChangeSignType (Annotations.AnnotationType.Red);
    }

    public override void OnClickBack () {
        // The stashes are popped only in the callback after the menu scene has loaded.
        SceneLoader.Load (Scenes.menuScene, delegate {
            MonoSingleton<MenuSystem>.instance.StashPop (null);
            MonoSingleton<PopupSystem>.instance.StashPop (null);
        });
    }
}
