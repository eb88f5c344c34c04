/*
 * Fills a cash pack button with the pack's cash amount and gold price, looked up in the virtual
 * item list by cashPackId.
 */
using UnityEngine;

public class TopBarBuyCashPackButton : MonoBehaviour
{
    public int cashPackId;

    [SerializeField]
    private TurboLabel cashAmountLabel;

    [SerializeField]
    private TurboLabel goldPriceLabel;

    void Start()
    {
        VirtualItems.VirtualCashPackItem cashPackageItem = VirtualItemList.instance.cashPacks[cashPackId];
        cashAmountLabel.text = cashPackageItem.cashInPackage.ToString();
        goldPriceLabel.text = cashPackageItem.price.turboLabelString;

        MenuButton menuButton = GetComponent<MenuButton>();

        if (menuButton != null)
        {
            // A MenuButton on the same object gets the pack id as text, for example "3", as its
            // click argument.
            menuButton.arguments = new System.Collections.Generic.List<string>() { cashPackId.ToString() };
        }
    }
}
