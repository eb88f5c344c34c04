/// <summary>
/// A jam menu card leading to the bike and rider shops.
/// </summary>
public class JamCardShop : JamCardBase
{
    protected override void Awake()
    {
        base.Awake();
        id = "shop";
    }

    protected override void Start()
    {
        JamMenu parentMenu = NGUITools.FindInParents<JamMenu>(gameObject);
        if (parentMenu != null)
        {
            jamMenu = parentMenu;
        }

        base.Start();
    }

    private void OnClickBikeShop()
    {
        if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            return;
        }

        MenuPreloader.instance.ShowBikeShop();
    }

    private void OnClickRiderShop()
    {
        if (MonoSingleton<MenuSystem>.instance.IsTransitioning())
        {
            return;
        }

        MenuPreloader.instance.ShowRiderShop();
    }
}
