/*
 * Collects a username plus a country and an optional region in one popup. The name is checked
 * locally, then with the server, before all three go to the onComplete passed to Init. Show
 * creates and pushes the popup; Init must follow to store the callbacks, reset the indicators and
 * build the dropdowns. Typing is debounced: OnSubmit schedules CheckInput one second later to
 * validate the name and ask the server whether it is free. OnClickDone runs the same check and
 * closes only when name, nation and region all pass.
 */
using System;
using System.Linq;
using UnityEngine;

using Drasania.Net;

public class LoginFlowNationAndName : Popup
{
    #region Components
    [SerializeField]
    private GameObject usernameAccepted;

    [SerializeField]
    private GameObject usernameDeclined;

    [SerializeField]
    private GameObject usernameActivityIndicator;

    [SerializeField]
    private UIInput usernameInput;

    [SerializeField]
    private GameObject nationAccepted;

    [SerializeField]
    private GameObject nationDeclined;

    [SerializeField]
    private GameObject regionAccepted;

    [SerializeField]
    private GameObject regionDeclined;

    [SerializeField]
    private DropDownList countryDropDownList;

    [SerializeField]
    private DropDownList regionDropDownList;

    [SerializeField]
    private GameObject regionLabel;

    [SerializeField]
    private GameObject regionDropDownButton;

    [SerializeField]
    private TurboLabel descriptionLabel;
    #endregion

    #region Constants
    /// <summary>
    /// Usernames must be 3 to 15 characters long. maxLength also caps the input field in Awake and
    /// truncates the default name in SetDefaultText.
    /// </summary>
    private static readonly int minLength = 3;
    private static readonly int maxLength = 15;

    /// <summary>
    /// Only ASCII letters, digits, hyphen and underscore are allowed.
    /// </summary>
    private static readonly string validUsernameChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ-_0123456789";

    private Color errorColor = new Color(0.7176471f, 0.19215687f, 0.15294118f);
    #endregion

    #region Activities
    /// <summary>
    /// Accepted, Rejected and Waiting each switch on one indicator object and hide the others; None
    /// hides them all. Nation and region have no waiting indicator, so Waiting hides theirs.
    /// </summary>
    private enum ActivityIndicator
    {
        None,
        Accepted,
        Rejected,
        Waiting
    }
    #endregion

    #region Settings
    private string storedUsername;
    private Nation nation;
    private Region region;
    #endregion

    #region Config
    public string defaultNation;
    public string defaultRegion;
    #endregion

    #region Members
    private System.Action<string, Nation, Region> onComplete;
    private System.Action<string> onClickCancel;
    #endregion

    #region properties

    private bool hasNationAnyRegions
    {
        get 
        {
            return nation != null && nation.regions.Any();
        }
    }

    private bool isNationValid
    {
        get
        {
            return nation != null;
        }
    }

    private bool isRegionValid
    {
        get
        {
            // A nation without regions needs no region: such a nation with region null gives true.
            // A nation with regions and no region chosen gives false. With no nation this is also
            // true, so callers check isNationValid as well.
            return !hasNationAnyRegions || region != null;
        }
    }
    #endregion

    #region Display Activity

    private void DisplayUsernameActivity(ActivityIndicator activity)
    {
        usernameAccepted.SetActive(activity == ActivityIndicator.Accepted);
        usernameDeclined.SetActive(activity == ActivityIndicator.Rejected);
        usernameActivityIndicator.SetActive(activity == ActivityIndicator.Waiting);
    }

    private void DisplayNationActivity(ActivityIndicator activity)
    {
        nationAccepted.SetActive(activity == ActivityIndicator.Accepted);
        nationDeclined.SetActive(activity == ActivityIndicator.Rejected);
    }

    private void DisplayRegionActivity(ActivityIndicator activity)
    {
        regionAccepted.SetActive(activity == ActivityIndicator.Accepted);
        regionDeclined.SetActive(activity == ActivityIndicator.Rejected);
    }
    #endregion

    #region MonoBehaviour
    private void Awake()
    {
        usernameInput.characterLimit = maxLength;
    }
    #endregion

    #region Factory Methods
    public static LoginFlowNationAndName Show()
    {
        var popupSystem = MonoSingleton<PopupSystem>.instance;
        var instance = popupSystem.CreatePopup<LoginFlowNationAndName>("LoginFlowNationAndName");
        popupSystem.Push(instance);

        return instance;
    }
    #endregion

    /// <summary>
    /// The callbacks are kept for OnClickDone and OnClickBack. Building the dropdowns also selects
    /// and applies a default nation immediately.
    /// </summary>
    public void Init(System.Action<string, Nation, Region> onComplete, System.Action<string> onClickCancel)
    {
        this.onComplete = onComplete;
        this.onClickCancel = onClickCancel;

        DisplayUsernameActivity(ActivityIndicator.None);
        DisplayNationActivity(ActivityIndicator.None);
        DisplayRegionActivity(ActivityIndicator.None);

        InitDropdowns();
    }

    /// <summary>
    /// Example: a 20-character default is cut to its first 15. If those are all allowed characters,
    /// they become both the field value and storedUsername, and a delayed availability check
    /// starts. Setting storedUsername too matters because Update would otherwise overwrite the
    /// field. An empty, too-short or disallowed default leaves the field untouched.
    /// </summary>
    public void SetDefaultText(string defaultUsername)
    {
        if(!string.IsNullOrEmpty(defaultUsername))
        {
            if(defaultUsername.Length > maxLength)
            {
                defaultUsername = defaultUsername.Substring(0, maxLength);
            }

            if(ValidateString(defaultUsername, validUsernameChars))
            {
                usernameInput.value = defaultUsername;
                storedUsername = defaultUsername;
                OnSubmit();
            }
        }
    }

    public override void OnClickBack() {
        base.OnClickBack();
        if(onClickCancel != null) {
            // The cancel callback receives a fixed, untranslated message string.
            onClickCancel("Cancelled nation and name selection");
        }
    }

    #region UI Events
    private void OnClickDone()
    {
        // The nation and region marks are set before the username check runs. The region mark
        // stays hidden while no nation is chosen.
        DisplayNationActivity(isNationValid ? ActivityIndicator.Accepted : ActivityIndicator.Rejected);
        DisplayRegionActivity(nation != null ? (isRegionValid ? ActivityIndicator.Accepted : ActivityIndicator.Rejected) : ActivityIndicator.None);

        // isTyping is false here, so a failed server request is not retried; the failure goes
        // straight to the second delegate.
        CheckUsername(
            delegate(string username)
            {
                // If the name is free but nation or region is missing, the region message is shown
                // when the nation is valid, otherwise the country message.
                if (isNationValid && isRegionValid)
                {
                    MonoSingleton<PopupSystem>.instance.Pop(null);
                    if (onComplete != null)
                    {
                        onComplete(username, nation, region);
                    }
                }
                else
                {
                    this.descriptionLabel.color = errorColor;
                    descriptionLabel.text = isNationValid ? Language.GetTranslatedText("LOGINFLOWNATIONANDNAME_INVALIDREGION") : Language.GetTranslatedText("LOGINFLOWNATIONANDNAME_INVALIDCOUNTRY");
                }
            },
            delegate(string status)
            {
                descriptionLabel.color = errorColor;
                descriptionLabel.text = status;
            },
            false
        );
    }

    private void OnSubmit()
    {
        DisplayUsernameActivity(ActivityIndicator.Waiting);

        // Cancelling first makes this a debounce: repeated calls within a second leave a single
        // pending CheckInput. It also drops any pending three-second retry.
        CancelInvoke("CheckInput");
        Invoke("CheckInput", 1f);
    }

    private void CheckInput()
    {
        // No success callback while typing; a free name only switches the indicator to accepted.
        CheckUsername(
            null,
            delegate (string status) {
                descriptionLabel.color = Color.red;
                descriptionLabel.text = status;
            },
            true
        );
    }

    public void OnChanged()
    {
        // Only edits made while the on-screen keyboard is showing reach storedUsername. They pass
        // through StringUtil.TrimAllExcept with the allowed character set.
        if(!string.IsNullOrEmpty(usernameInput.value) && TouchScreenKeyboard.visible)
        {
            storedUsername = StringUtil.TrimAllExcept(usernameInput.value, validUsernameChars.ToCharArray());
        }
    }

    protected override void Update()
    {
        if (!TouchScreenKeyboard.visible)
        {
            // Every frame the on-screen keyboard is hidden, the field is reset to storedUsername.
            usernameInput.value = storedUsername;
        }
    }

    /// <summary>
    /// Length must be 3 to 15. TrimStart with the allowed set strips every leading allowed
    /// character, so an empty remainder means all characters were allowed. For example, "ab-1"
    /// trims to "" and passes, while "ab!c" leaves "!c" and fails.
    /// </summary>
    public static bool ValidateString(string s, string validChars)
    {
        if (s == null || s.Length < minLength || s.Length > maxLength)
        {
            return false;
        }

        return string.IsNullOrEmpty(s.TrimStart(validChars.ToCharArray()));
    }

    /// <summary>
    /// Besides returning the verdict and a translated status, each failing branch except the empty
    /// one rewrites the input label with color markup around the offending part. supportEncoding is
    /// turned on so the tags render as colors.
    /// </summary>
    private bool isUsernameValid(string username, string validChars, out string status)
    {
        status = string.Empty;

        if(string.IsNullOrEmpty(username))
        {
            status = Language.GetTranslatedText ("LOGINFLOWNATIONANDNAME_NOUSERNAME");

            return false;
        }
        else if(username.Length < minLength)
        {
            string s = string.Empty;
            // Appends one underscore per missing character. For example, "ab" gets a single
            // colored "_" to show that three characters are needed.
            for (int i = username == null ? 0 : username.Length; i < minLength; i++)
            {
                s += "_";
            }
            usernameInput.label.supportEncoding = true;
            usernameInput.label.text = string.Format("{0}[B73127FF]{1}[-]", username, s);
            status = Language.GetTranslatedText ("LOGINFLOWNATIONANDNAME_USERNAMETOOSHORT", minLength);

            return false;
        }
        else if(username.Length > maxLength)
        {
            usernameInput.label.supportEncoding = true;
            // The first 15 characters stay plain and the rest are colored, so an 18-character name
            // shows its last 3 marked.
            usernameInput.label.text = string.Format("{0}{1}", username.Substring(0, maxLength), string.Format("[B73127FF]{0}[-]", username.Substring(maxLength)));
            status = Language.GetTranslatedText ("LOGINFLOWNATIONANDNAME_USERNAMETOOLONG", maxLength);

            return false;
        }
        else if(string.IsNullOrEmpty(username.TrimStart(validChars.ToCharArray())))
        {
            return true;
        }
        else
        {
            string s = string.Empty;
            BMFont bmfont = usernameInput.label.bitmapFont.bmFont;
            // Allowed characters are copied plain. Disallowed ones are copied colored, but only if
            // the label's bitmap font has a glyph for them; characters without a glyph are left
            // out of the display.
            for (int i = 0; i < username.Length; i++)
            {
                if (validChars.Contains(username[i]))
                {
                    s += username[i];
                }
                else if (bmfont.GetGlyph(username[i], false) != null)
                {
                    s += string.Format("[B73127FF]{0}[-]", username[i]);
                }
            }

            usernameInput.label.supportEncoding = true;
            usernameInput.label.text = s;
            status = Language.GetTranslatedText ("LOGINFLOWNATIONANDNAME_INVALIDUSERNAME");

            return false;
        }
    }

    private void CheckUsername(Action<string> onSuccess, Action<string> onFailure, bool isTyping)
    {
        string status;
        string input = usernameInput.value;

        if (!isUsernameValid(input, validUsernameChars, out status))
        {
            DisplayUsernameActivity(ActivityIndicator.Rejected);

            if (onFailure != null)
            {
                onFailure(status);
            }
        }
        else
        {
            DisplayUsernameActivity(ActivityIndicator.Waiting);

            // A locally valid name is then checked with the server, passing the inverse of
            // isTyping as the second argument.
            TurboNet.instance.IsUsernameAvailable(input, !isTyping,
                delegate (string nameSuggestion, bool available)
                {
                    if (available)
                    {
                        DisplayUsernameActivity(ActivityIndicator.Accepted);

                        if (onSuccess != null)
                        {
                            onSuccess(input);
                        }
                    }
                    else
                    {
                        // When the server returns a suggested name, it is included in the status
                        // message.
                        if (!string.IsNullOrEmpty(nameSuggestion))
                        {
                            status = Language.GetTranslatedText("POPUP_LOGINFLOWUSERNAME_NOTAVAILABLETRYEXAMPLE", nameSuggestion);
                        }
                        else
                        {
                            status = Language.GetTranslatedText ("POPUP_LOGINFLOWUSERNAME_NOTAVAILABLE");
                        }

                        DisplayUsernameActivity(ActivityIndicator.Rejected);

                        if (onFailure != null)
                        {
                            onFailure(status);
                        }
                    }
                },
                delegate (ResponseStatus s, string errorMessage)
                {
                    DisplayUsernameActivity(ActivityIndicator.Rejected);

                    // WRONG_PARAMETERS is reported as invalid characters. Any other error while
                    // typing schedules another CheckInput in three seconds, so failures keep
                    // retrying until a request succeeds or OnSubmit cancels the pending call.
                    if (s == ResponseStatus.WRONG_PARAMETERS)
                    {
                        status = Language.GetTranslatedText ("POPUP_LOGINFLOWUSERNAME_INVALIDCHARACTERS");
                    }
                    else
                    {
                        status = Language.GetTranslatedText ("POPUP_LOGINFLOWUSERNAME_FAILEDRETRYING");

                        if (isTyping)
                        {
                            Invoke("CheckInput", 3f);
                        }
                    }

                    if (onFailure != null)
                    {
                        onFailure(status);
                    }
                }
            );
        }
    }
    #endregion


    private string GetLocalizedNationName(Nation nation)
    {
        return Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id) ? nation.TryGetNativeName() : nation.name;
    }

    private string GetLocalizedRegionName(Nation nation, Region region)
    {
        return Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id) ? region.TryGetNativeName() : region.name;
    }
    private void InitDropdowns()
    {
        regionLabel.SetActive(false);
        regionDropDownButton.SetActive(false);

        // An empty selection clears nation and marks it rejected. A different nation marks it
        // accepted, clears region, hides the region mark and rebuilds the region list. Reselecting
        // the same nation changes nothing.
        Action<string> onCountrySelection = delegate (string nationStr) {
            // Country is selected
            if(string.IsNullOrEmpty(nationStr)) {
                DisplayNationActivity(ActivityIndicator.Rejected);
                nation = null;
                return;
            }
            // The dropdown reports the localized name, so it is mapped back by comparing with
            // GetLocalizedNationName. First throws if no nation matches.
            Nation n = Nation.nations.First((x) => { return GetLocalizedNationName(x) == nationStr; });
            if (n != nation)
            {
                DisplayNationActivity(ActivityIndicator.Accepted);
                nation = n;
                region = null;
                bool hasRegions = nation.regions.Any();
                regionLabel.SetActive(hasRegions);
                regionDropDownButton.SetActive(hasRegions);
                DisplayRegionActivity(ActivityIndicator.None);

                if (hasRegions)
                {
                    // Rebuilt for each country so the handler captures the current nation. An
                    // empty pick clears region and marks it rejected.
                    regionDropDownList.onSelect = delegate (string regionStr) {
                        // Region is selected
                        if (string.IsNullOrEmpty(regionStr))
                        {
                            DisplayRegionActivity(ActivityIndicator.Rejected);
                            region = null;
                            return;
                        }

                        DisplayRegionActivity(ActivityIndicator.Accepted);
                        region = nation.regions.First((x) => { return GetLocalizedRegionName(nation, x) == regionStr; });
                    };

                    var temp = nation.regions.Select((x) => {
                        return GetLocalizedRegionName(nation, x);
                    }).ToList();

                    // With no configured region, the list shows a translated select-region prompt
                    // and region stays null until the player picks. Otherwise the configured id's
                    // index is used, falling back to 0 if the id is unknown.
                    if(string.IsNullOrEmpty(defaultRegion)) {
                        regionDropDownList.Init(temp, 0, Language.GetTranslatedText ("POPUP_LOGINFLOWNATION_SELECTREGION"));
                    }
                    else {
                        int position = Mathf.Max(0, nation.regions.FindIndex((r) => { return r.id == defaultRegion; }));
                        regionDropDownList.Init(temp, position);
                        // Calling onSelect directly applies the default region at once, setting
                        // region and marking it accepted.
                        regionDropDownList.onSelect(temp[position]);
                    }
                }
            }
        };

        // Determine default country
        int countryIndex = Nation.nations.FindIndex((n) => { return n.id == defaultNation; });
        // Fallback chain: the configured defaultNation id, then the detected country code, then
        // "US", and finally index 0.
        if(countryIndex < 0) {
            countryIndex = Nation.nations.FindIndex((n) => { return n.id == MonoSingleton<CountryDetection>.instance.countryCode; });
        }
        if(countryIndex < 0) {
            countryIndex = Nation.nations.FindIndex((n) => { return n.id == "US"; });
        }
        countryIndex = Mathf.Max(0, countryIndex);

        countryDropDownList.Init(Nation.nations.Select((n) => { return GetLocalizedNationName(n); }).ToList(), countryIndex);
        countryDropDownList.onSelect = onCountrySelection;
        // Running the handler once applies the default country as if the player had picked it,
        // which also builds its region list.
        onCountrySelection(GetLocalizedNationName(Nation.nations[countryIndex]));

    }
    #region UI Events
    /// <summary>
    /// Toggling this list also closes the other one if it is open, and the region button does the
    /// same in reverse.
    /// </summary>
    public void OnClickCountryDropDownButton() {
        countryDropDownList.Toggle();
        if(regionDropDownList.isOpen) {
            regionDropDownList.Toggle();
        }
    }

    public void OnClickRegionDropDownButton() {
        regionDropDownList.Toggle();
        if(countryDropDownList.isOpen) {
            countryDropDownList.Toggle();
        }
    }

    #endregion
}
