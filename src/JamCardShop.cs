/// <summary>
/// A jam menu card leading to the bike and rider shops.
/// </summary>
public class JamCardShop : JamCardBase
{
    protected override void Awake()
    {
        base.Awake();
        // The id is assigned after base.Awake, so any id set there is replaced.
        id = "shop";
    }

    protected override void Start()
    {
        // The enclosing JamMenu is attached before base.Start; if none is found, jamMenu keeps its
        // value.
        JamCardTools.UseParentMenu(this);
        base.Start();
    }

    private void OnClickBikeShop()
    {
        // Clicks during a menu transition are ignored, and the rider shop handler does the same.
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
