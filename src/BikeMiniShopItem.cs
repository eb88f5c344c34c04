/*
 * Drives one bike card in the shop: stats, number, price, lock requirement and a skinned bike
 * preview. Init binds the bike and can defer skin loading, and UpdateBike refreshes the bike's
 * derived state and labels before handing its current skin to SetBikeSkin. While loading is
 * deferred, SetBikeSkin records the skin but does not apply it. LoadBikeSkinAsync starts the mesh
 * and texture requests, Update polls them, and LoadSkinNow then applies the recorded skin and
 * hides the loading indicator.
 */
using UnityEngine;
using VirtualItems;

public class BikeMiniShopItem : MonoBehaviour
{
	public StatsPanel bikeStats;
	public TurboLabel bikeNumberLabel;
	public GameObject proBikeRoot;
	public TurboLabel buyLabel;
	public MenuButton buyButton;
	public GameObject lockedPanel;
	public SkinnedMeshRenderer bikeRenderer;
	public TurboLabel requirementLabel;
	public Animator switchSkinAnimator;
	public GameObject loadingRoot;

	public VirtualBikeItem bikeItem;
	public VirtualBikeCustomizeItem bikeSkin { get; private set; }
	public bool isBlackedOut { get; private set; }

	private bool loadSkinLater = false;
	private bool didAnimateSkinSwitch = false;
	private AsyncLoad asyncLoad = null;

	public void Init (VirtualBikeItem bikeItem, bool doUpdate, bool loadSkinLater)
	{
		this.bikeItem = bikeItem;
		this.loadSkinLater = loadSkinLater;
		bikeSkin = null;

		if (buyButton != null)
		{
			buyButton.SetArgument (0, bikeItem.id);
		}

		if (proBikeRoot != null)
		{
			proBikeRoot.SetActive (bikeItem.isProBikeUnlocked);
		}

		if (bikeNumberLabel != null)
		{
			bikeNumberLabel.text = "#" + bikeItem.number;
		}

		if (loadingRoot != null)
		{
			loadingRoot.SetActive(loadSkinLater);
		}

		if(doUpdate)
			UpdateBike ();
	}

	private void OnEnable()
	{
		if(didAnimateSkinSwitch)
		{
			// A normalized time of 1 jumps the switch animation to its last frame, so a card that
			// already played a skin switch shows it finished when re-enabled instead of replaying
			// it.
			switchSkinAnimator.Play ("Switch Bike Skin", 0, 1);
		}
	}

	public void UpdateBike ()
	{
		if (bikeItem == null)
			return;

		// These refreshes must run before any of the bike's unlock, stat or blacked-out values are
		// read below.
		bikeItem.UpdateUnlockedState ();
		bikeItem.UpdateCurrentStatLevels ();
		bikeItem.UpdateCustomizablesBlackedOutState ();
		
		bikeStats.AnimateUpdate(bikeItem);

		if (buyButton != null)
		{
			buyButton.gameObject.SetActive (bikeItem.canPurchase);
		}

		if (proBikeRoot != null)
		{
			proBikeRoot.SetActive (bikeItem.isProBikeUnlocked);
		}

		if (lockedPanel != null)
		{
			if (requirementLabel != null && !bikeItem.isUnlocked)
			{
				VirtualItems.VirtualItem.UnlockCriteria criterion = bikeItem.nextUnlockCriterion;
				if(criterion != null)
				{
					requirementLabel.text = criterion.text;
				}
				else
				{
					Debug.LogWarning("Bike is locked for an unknown reason. Add all new unlock criteria in VirtualItem.cs");
					requirementLabel.text = string.Empty;
				}
			}

			lockedPanel.SetActive (!bikeItem.isUnlocked);
		}

		if (buyLabel != null)
		{
			buyLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", bikeItem.turboLabelPriceTag);
		}

		SetBikeSkin(bikeItem.skin);
	}
	
	public void SetBikeSkin (VirtualBikeCustomizeItem skin)
	{
		if (skin == null)
			return;

		bool newIsBlackedOut = skin.isBlackedOut;

		// Re-applies the skin when either the skin object or its blacked-out flag changes, so
		// unlocking the same skin still updates the preview.
		if (skin != bikeSkin || newIsBlackedOut != isBlackedOut)
		{
			// On the first skin (bikeSkin null) or without an animator, the skin is applied with
			// identical old and new values and no switch animation.
			if (bikeSkin == null || switchSkinAnimator == null)
			{
				if (!loadSkinLater)
				{
					BikeAndRiderSkinner.SetBikeShopSkin (bikeRenderer, bikeItem.id, skin.id, skin.id, newIsBlackedOut, newIsBlackedOut);
				}
			}
			else
			{
				if (!loadSkinLater)
				{
					BikeAndRiderSkinner.SetBikeShopSkin (bikeRenderer, bikeItem.id, bikeSkin.id, skin.id, isBlackedOut, newIsBlackedOut);
				}

				// When both the old and the new state are blacked out, the switch animation is not
				// played.
				bool skinHasSwitched = isBlackedOut && newIsBlackedOut;

				if (!skinHasSwitched && !loadSkinLater)
				{
					switchSkinAnimator.Play ("Switch Bike Skin", 0, 0);
					didAnimateSkinSwitch = true;
				}
			}

			// Stored even while application is deferred, because LoadSkinNow reads this field to
			// apply it later.
			bikeSkin = skin;
			isBlackedOut = newIsBlackedOut;
		}
	}

	public void LoadSkinNow()
	{
		loadSkinLater = false;
		VirtualBikeCustomizeItem skin = bikeSkin;
		// Clearing bikeSkin makes SetBikeSkin see a change and take its direct path, with no
		// switch animation.
		bikeSkin = null;
		// Dropping the finished load stops Update from calling this method again on the next
		// frame.
		asyncLoad = null;
		SetBikeSkin(skin);
		if(loadingRoot != null)
		{
			loadingRoot.SetActive(false);
		}
	}

	private void Update()
	{
		if(asyncLoad != null && asyncLoad.isDone)
		{
			LoadSkinNow();
		}
	}

	public void LoadBikeSkinAsync()
	{
		// Only one mesh and texture pair is requested; repeat calls do nothing until LoadSkinNow
		// clears asyncLoad.
		if(asyncLoad == null)
		{
			ResourceRequest mesh = BikeAndRiderSkinner.LoadBikeMeshAsync(bikeItem.id);
			ResourceRequest skin = BikeAndRiderSkinner.LoadBikeTextureAsync(bikeItem.id, bikeItem.skin.id);
			asyncLoad = new AsyncLoad(mesh, skin);
		}
	}

	public class AsyncLoad
	{
		ResourceRequest mesh;
		ResourceRequest skin;

		internal AsyncLoad(ResourceRequest mesh, ResourceRequest skin)
		{
			this.mesh = mesh;
			this.skin = skin;
		}

		public bool isDone
		{
			// Reports done only when both the mesh and the texture requests have finished.
			get { return mesh.isDone && skin.isDone; }
		}
	}
}
