/*
 * Shows one rider model with its buy, equip, equipped and locked controls. Init binds the rider
 * and skin and refreshes the UI. Skin loading has two steps: LoadRiderSkinAsync starts mesh and
 * texture requests wrapped in AsyncLoad, which the grid polls through isDone. LoadRiderSkinNow
 * then hides the loading object and applies the skin through UpdateSkin. UpdateSkin compares
 * against the last applied skin and blacked-out state to skip repeat work. isRiderSkinLoaded turns
 * true after the first application and gates later skin refreshes in UpdateRider.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using VirtualItems;

public class RiderShopItem : MonoBehaviour {

	[SerializeField] GameObject loading;
	[SerializeField] TurboLabel buyLabel;
	[SerializeField] MenuButton buyButton;
	[SerializeField] MenuButton equipButton;
	[SerializeField] GameObject lockedPanel;
	[SerializeField] GameObject equippedPanel;
	[SerializeField] GameObject riderRoot;
	[SerializeField] Renderer meshRenderer;
	[SerializeField] Animator switchSkinAnimator;
	[SerializeField] Transform headPosition;
	[SerializeField] ParticleSystem buyParticles;
	VirtualItems.VirtualRiderItem rider;
	public VirtualItems.VirtualRiderCustomizeItem skin;
	/// <summary>
	/// Last skin applied to the renderer; null until the first application.
	/// </summary>
	VirtualItems.VirtualRiderCustomizeItem previewSkin;
	public Animation scaleInAnimation;

	public bool isRiderSkinLoaded { get; private set;}

	bool isBlackedOut;
	bool didAnimateSkinSwitch;

	void Awake() {
		// The renderer stays hidden until UpdateSkin applies a skin.
		meshRenderer.enabled = isRiderSkinLoaded;
	}

	public void Init(VirtualItems.VirtualRiderItem rider, VirtualItems.VirtualRiderCustomizeItem skin = null) {
		this.rider = rider;
		this.skin = skin ?? rider.skin;

		if (buyButton != null) {
			buyButton.SetArgument(0, rider.id);
		}

		if (equipButton != null) {
			equipButton.SetArgument(0, rider.id);
		}

		rider.UpdateCustomizablesBlackedOutState();
		this.UpdateRider();
	}

	public void Show(bool show) {
		riderRoot.SetActive(show);
	}

	public AsyncLoad LoadRiderSkinAsync() {
		var mesh = BikeAndRiderSkinner.LoadRiderMeshAsync(rider.id);
		var skin = BikeAndRiderSkinner.LoadRiderTextureAsync(rider.id, rider.skin.id);
		var task = new AsyncLoad(this, mesh, skin);
		return task;
	}

	public void LoadRiderSkinNow() {
		if (loading) {
			loading.SetActive(false);
		}

		if (scaleInAnimation != null) {
			scaleInAnimation.Play();
		}

		UpdateSkin();
	}

	void OnEnable() {
		// After re-enabling, jumps the switch animation to its end (normalized time 1) instead of
		// leaving it in its reset state.
		if (didAnimateSkinSwitch) {
			switchSkinAnimator.Play("Switch Rider Skin", 0, 1.0f);
		}
	}

	public void UpdateRider() {
		rider.UpdateUnlockedState();
		skin.UpdateUnlockedState();

		if (buyButton != null) buyButton.gameObject.SetActive(rider.canPurchase);
		if (equipButton != null) equipButton.gameObject.SetActive(rider.isOwned && !rider.isEquipped);
		if (equippedPanel != null) equippedPanel.SetActive(rider.isOwned && rider.isEquipped);
		if (lockedPanel != null) lockedPanel.SetActive(!rider.isUnlocked);
		if (buyLabel != null) buyLabel.text = Language.GetTranslatedText("MENU_SHOP_BUY_BUTTON", rider.turboLabelPriceTag);

		// Before the first load only the controls are updated; the skin waits for
		// LoadRiderSkinNow.
		if (isRiderSkinLoaded) {
			this.UpdateSkin();
		}
	}

	void UpdateSkin() {
		var blackedOut = skin.isBlackedOut;

		// Nothing is reapplied when both the skin and the blacked-out state match the last
		// application.
		if (previewSkin != skin || isBlackedOut != blackedOut) {
			meshRenderer.enabled = true;

			// First application, or no head marker: the skin is set directly with no switch
			// animation.
			if (previewSkin == null || headPosition == null) {
				BikeAndRiderSkinner.SetRiderShopSkin(meshRenderer, rider.id, skin.id, skin.id, blackedOut, blackedOut);
			} else {
				BikeAndRiderSkinner.SetRiderShopSkin(meshRenderer, rider.id, previewSkin.id, skin.id, isBlackedOut, blackedOut);

				// When both the old and the new state are blacked out, the switch animation is
				// skipped.
				var shouldNotAnimate = isBlackedOut && blackedOut;
				if (!shouldNotAnimate) {
					switchSkinAnimator.Play("Switch Rider Skin", 0, 0.0f);
					didAnimateSkinSwitch = true;
				}
			}

			if (headPosition != null) {
				// The shader receives the world heights of the toe and head positions.
				meshRenderer.sharedMaterial.SetFloat("_ToePos", meshRenderer.transform.position.y);
				meshRenderer.sharedMaterial.SetFloat("_HeadPos", headPosition.position.y);
			}

			isBlackedOut = blackedOut;
			previewSkin = skin;
		}

		// Set even when nothing changed, so a first call always marks the skin as loaded.
		isRiderSkinLoaded = true;
	}

	public void PlayBuyParticles() {
		if (buyParticles != null) {
			buyParticles.Play();
		}
	}

	public class AsyncLoad {
		public RiderShopItem page;
		ResourceRequest mesh;
		ResourceRequest skin;

		internal AsyncLoad(RiderShopItem page, ResourceRequest mesh, ResourceRequest skin) {
			this.page = page;
			this.mesh = mesh;
			this.skin = skin;
		}

		public bool isDone {
			get {
				// Done only when both the mesh and the texture requests have finished.
				return mesh.isDone && skin.isDone;
			}
		}
	}
}
