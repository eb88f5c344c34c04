/*
 * Asks the player to pick a country and, if that country has regions, a region, then hands both to
 * onClickDone. Start builds the country list and picks a default. It applies that default through
 * the same handler the list uses, so the region list is built for the starting country and rebuilt
 * on every country change. The nation and region fields hold the current choice. OnClickDone reads
 * them and requires a nation, plus a region only for nations that have regions.
 */
using System;
using System.Linq;
using UnityEngine;

using Drasania.Net;

public class LoginFlowNation : Popup {
    #region Properties
    [SerializeField]
    private DropDownList countryDropDownList;

    [SerializeField]
    private DropDownList regionDropDownList;

    [SerializeField]
    private GameObject regionLabel;

    [SerializeField]
    private GameObject regionDropDownButton;
    #endregion

    #region Callbacks
    public Action<Nation, Region> onClickDone;
    public Action onClickCancel;
    #endregion

    #region Settings
    private Nation nation;
    private Region region;
    #endregion

    #region Config
    public string defaultNation;
    public string defaultRegion;
    #endregion

    #region MonoBehaviour
    protected override void Start() {
        base.Start();

        regionLabel.SetActive(false);
        regionDropDownButton.SetActive(false);

        // Dropdowns report the displayed, localized name, so the handler maps it back to a Nation
        // by comparing with GetLocalizedNationName. First throws if no nation matches. Reselecting
        // the current nation does nothing, so the chosen region is kept.
        Action<string> onCountrySelection = delegate (string nationStr) {
            // Country is selected
            if(string.IsNullOrEmpty(nationStr)) {
                return;
            }
            Nation n = Nation.nations.First((x) => { return GetLocalizedNationName(x) == nationStr; });
            if(n != nation) {
                nation = n;
                region = null;
                bool hasRegions = nation.regions.Any();
                regionLabel.SetActive(hasRegions);
                regionDropDownButton.SetActive(hasRegions);
                
                if(hasRegions) {
                    // The region handler is replaced on each country change so that it captures
                    // the current nation.
                    regionDropDownList.onSelect = delegate (string regionStr) {
                        // Region is selected
                        if(string.IsNullOrEmpty(regionStr)) {
                            return;
                        }

                        region = nation.regions.First((x) => { return GetLocalizedRegionName(nation, x) == regionStr; });
                    };

                    var temp = nation.regions.Select((x) => {
                        return GetLocalizedRegionName(nation, x);
                    }).ToList();

                    // With no configured region, the list is shown with a translated select-region
                    // prompt and region stays null until the player picks. With a configured id,
                    // its index is selected and applied at once through onSelect. An unknown id
                    // falls back to index 0.
                    if(string.IsNullOrEmpty(defaultRegion)) {
                        regionDropDownList.Init(temp, 0, Language.GetTranslatedText("POPUP_LOGINFLOWNATION_SELECTREGION"));
                    }
                    else {
                        int position = Mathf.Max(0, nation.regions.FindIndex((r) => { return r.id == defaultRegion; }));
                        regionDropDownList.Init(temp, position);
                        regionDropDownList.onSelect(temp[position]);
                    }
                }
            }
        };

        // Determine default country
        int countryIndex = Nation.nations.FindIndex((n) => { return n.id == defaultNation; });
        // Fallback chain: the configured defaultNation id, then the detected country code, then
        // "US", and finally index 0. This keeps Nation.nations[countryIndex] in range for a
        // non-empty list.
        if(countryIndex < 0) {
            countryIndex = Nation.nations.FindIndex((n) => { return n.id == MonoSingleton<CountryDetection>.instance.countryCode; });
        }
        if(countryIndex < 0) {
            countryIndex = Nation.nations.FindIndex((n) => { return n.id == "US"; });
        }
        countryIndex = Mathf.Max(0, countryIndex);
        
        countryDropDownList.Init(Nation.nations.Select((n) => { return GetLocalizedNationName(n); }).ToList(), countryIndex);
        countryDropDownList.onSelect = onCountrySelection;
        onCountrySelection(GetLocalizedNationName(Nation.nations[countryIndex]));
    }

    private string GetLocalizedNationName(Nation nation) {
        // The native name is used only when the current language maps to a list of nation ids
        // containing this nation's id; any other nation shows its plain name.
        return Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id) ? nation.TryGetNativeName() : nation.name;
    }

    private string GetLocalizedRegionName(Nation nation, Region region) {
        return Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id) ? region.TryGetNativeName() : region.name;
    }
    #endregion

    #region UI Events
    private void OnClickDone() {
        // Clicks are ignored while either list is open.
        if(countryDropDownList.isOpen || regionDropDownList.isOpen) {
            return;
        }

        if(nation == null) {
            Alert.Show(Language.GetTranslatedText("ALERT_LOGINFLOWNATION_PLEASESELECTNATION"), Alert.Type.Ok);
            return;
        }
        
        if(region == null && nation.regions.Count > 0) {
            Alert.Show(Language.GetTranslatedText("ALERT_LOGINFLOWNATION_PLEASESELECTREGION"), Alert.Type.Ok);
            return;
        }

        OnClickBack();

        if(onClickDone != null) {
            onClickDone(nation, region);
        }
    }

    private void OnClickCancel() {
        OnClickBack();

        if(onClickCancel != null) {
            onClickCancel();
        }
    }

    public void OnClickCountryDropDownButton() {
        // Toggling this list also closes the other one if it is open.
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
