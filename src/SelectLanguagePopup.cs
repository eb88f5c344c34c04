/*
 * Language picker. Each button switches the game language, saves the choice and moves a "Selected"
 * marker onto that language's button. Init fills the button list and marks the current language;
 * it runs once, from OnEnter or Start, whichever comes first. Languages that are not enabled are
 * ignored both when switching and when marking.
 */
using System.Collections.Generic;
using UnityEngine;

public class SelectLanguagePopup : Popup {
    [SerializeField]
    private TurboLabel title;

    public GameObject englishButton;
    public GameObject frenchButton;
    public GameObject italianButton;
    public GameObject germanButton;
    public GameObject spanishButton;
    public GameObject swedishButton;
    public GameObject japaneseButton;
    public GameObject koreanButton;
    public GameObject portugueseButton;
    public GameObject russianButton;

    /// <summary>
    /// Guards Init, which appends to allButtons without clearing it. A second run would list every
    /// button twice.
    /// </summary>
    private bool initialized = false;

    private List<GameObject> allButtons = new List<GameObject>();

    public static void ShowPopup()
    {
        var popup = MonoSingleton<PopupSystem>.instance.CreatePopup<SelectLanguagePopup>();
        MonoSingleton<PopupSystem>.instance.Push(popup);
    }

    public override void OnEnter() {
        // OnEnter may come before Start, so both check the flag.
        if (!initialized)
            Init();
    }

    protected override void Start() {
        if (!initialized)
            Init();
        base.Start();
    }

    public void Init() {
        title.text = Language.GetTranslatedText("POPUP_SELECTLANGUAGE_TITLE");
		                   
        // Order here does not matter, because the list is only used to clear every marker.
        allButtons.Add(englishButton);
        allButtons.Add(frenchButton);
        allButtons.Add(italianButton);
        allButtons.Add(germanButton);
        allButtons.Add(spanishButton);
        allButtons.Add(swedishButton);
        allButtons.Add(japaneseButton);
        allButtons.Add(koreanButton);
	    allButtons.Add(portugueseButton);
        allButtons.Add(russianButton);
		
        UpdateMarker(Language.CurrentLanguage());

        initialized = true;
    }

    private void OnClickSelectEnglish() {
        UpdateLanguage(LanguageCode.EN);
    }

    private void OnClickSelectFrench() {
        UpdateLanguage(LanguageCode.FR);
    }

    private void OnClickSelectItalian() {
        UpdateLanguage(LanguageCode.IT);
    }

    private void OnClickSelectGerman() {
        UpdateLanguage(LanguageCode.DE);
    }

    private void OnClickSelectSpanish() {
        UpdateLanguage(LanguageCode.ES);
    }

    private void OnClickSelectSwedish() {
        UpdateLanguage(LanguageCode.SV);
    }

    private void OnClickSelectJapanese() {
        UpdateLanguage(LanguageCode.JA);
    }

    private void OnClickSelectKorean() {
        UpdateLanguage(LanguageCode.KO);
    }

    private void OnClickSelectPortuguese() {
        UpdateLanguage(LanguageCode.PT_BR);
    }

    private void OnClickSelectRussian() {
        UpdateLanguage(LanguageCode.RU);
    }

    private void UpdateLanguage(LanguageCode languageCode) {
        // A disabled language leaves the language, title and marker unchanged.
        if (!Language.IsLanguageEnabled(languageCode)) return;

        Language.SwitchLanguage(languageCode, false);

        // The title is the only text this popup sets, so it is retranslated after the switch.
        title.text = Language.GetTranslatedText("POPUP_SELECTLANGUAGE_TITLE");
        MonoSingleton<HelpshiftInterface>.instance.RefreshLanguage();

        // write language code to file
        PlayerPrefs.Save();

        // The player's profile name is retranslated for the new language.
        PublicProfile.GetMe().TranslateName();
        
        UpdateMarker(languageCode);
    }

    private void UpdateMarker(LanguageCode languageCode) {
        if (!Language.IsLanguageEnabled(languageCode)) return;

        // Transform.Find returns null when a button has no child named Selected, and this line
        // would then throw.
        foreach (var button in allButtons)
            button.transform.Find("Selected").gameObject.SetActive(false);

        // Codes not listed below leave the marker on the English button.
        var marker = englishButton;

        switch (languageCode) {
            case LanguageCode.EN:
                marker = englishButton;
                break;
            case LanguageCode.FR:
                marker = frenchButton;
                break;
            case LanguageCode.IT:
                marker = italianButton;
                break;
            case LanguageCode.DE:
                marker = germanButton;
                break;
            case LanguageCode.ES:
                marker = spanishButton;
                break;
            case LanguageCode.SV:
                marker = swedishButton;
                break;
            case LanguageCode.KO:
                marker = koreanButton;
                break;
            case LanguageCode.JA:
                marker = japaneseButton;
                break;
            case LanguageCode.PT_BR:
                marker = portugueseButton;
                break;
            case LanguageCode.RU:
                marker = russianButton;
                break;
        }

        marker.transform.Find("Selected").gameObject.SetActive(true);
    }
}
