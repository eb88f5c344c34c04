// The host's part: the one description of the game's prefab content, only what the game's code reads
// beyond blank content (array slots, references into the same prefab, children by name, sizes, the
// class a prefab of another name carries, animation events it waits for). The engine stand-in applies
// it (UnityEngine.PrefabContent) as each component is created. The game's own code stays as it is.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Prefabs
{
    static bool described;

    public static void Describe()
    {
        if (described) return;
        described = true;

        // ---- the race (game scene)
        Func<Component, string, Transform> child = (owner, name) =>
        {
            var t = new GameObject(name).transform;
            t.parent = owner.transform;
            return t;
        };
        // The editor's track list (opened before its test rides) is a popup of another name.
        PrefabContent.Carries("TrackEditorFileSelectPopup", typeof(TrackEditorFileSelect));
        // A menu or popup slides in and out by its own animation (the editor reads an alert's).
        PrefabContent.Describe<Menu>(m => m.gameObject.AddComponent<MenuAnimation>());
        // An environment's background: its textures' loader, and the layer that limits the camera is one of its layers.
        PrefabContent.Describe<TrackEnvironment>(e =>
        {
            e.gameObject.AddComponent<MeshTextureLoader>();
            e.layers.Add(e.limitingLayer);
        });
        // The particles before the finish line: two particle systems per bang.
        PrefabContent.Describe<ParticlesCloseToEnd>(p => Field(p, "bangs").SetValue(p, new[] { child(p, "bang").gameObject.AddComponent<ParticleSystem>(), child(p, "bang").gameObject.AddComponent<ParticleSystem>() }));
        // A bike makes its rider and bike rig as it wakes up, a ghost its sound controller; the prefabs hold none.
        PrefabContent.Describe<Bike>(b =>
        {
            if (b.bikeNode != null) UnityEngine.Object.DestroyImmediate(b.bikeNode.gameObject);
            b.bikeNode = null;
        });
        PrefabContent.Describe<ReplayBike>(b =>
        {
            UnityEngine.Object.DestroyImmediate(b.soundController.gameObject);
            b.soundController = null;
        });
        // The race's touch buttons: under the HUD's race-buttons root, in its touch controller, each a TouchControllerButton
        // of its kind; the HUD's own pedal, restart, up and down (both layouts), backflip and rocket buttons, then one for each other kind.
        PrefabContent.Describe<HUD>(hud =>
        {
            var root = MenuPart(hud, "raceButtonsRoot").transform;
            root.SetParent(hud.touchController.transform, false);
            var buttons = new System.Collections.Generic.List<TouchControllerButton>();
            void Add(GameObject button, TouchController.Button kind)
            {
                button.transform.SetParent(root, false);
                buttons.Add(button.AddComponent<TouchControllerButton>());
                buttons[buttons.Count - 1].button = kind;
            }
            foreach (var (name, kind) in new[] { ("pedalButton", TouchController.Button.Throttle), ("restartButton", TouchController.Button.Restart),
                ("upButtonVertical", TouchController.Button.Up), ("upButtonDiagonal", TouchController.Button.Up), ("downButtonVertical", TouchController.Button.Down),
                ("downButtonDiagonal", TouchController.Button.Down), ("backflipButton", TouchController.Button.Left), ("rocketButton", TouchController.Button.Rocket) })
                Add(MenuPart(hud, name), kind);
            foreach (TouchController.Button kind in Enum.GetValues(typeof(TouchController.Button)))
                if (!buttons.Any(b => b.button == kind)) Add(new GameObject(kind + "Button"), kind);
            hud.touchController.buttons = buttons.ToArray();
        });
        // The end screen's share and replay panel holds a button; Continue and Retry press "OnClickNext" and "OnClickRetry";
        // its animator sits on the menu: the intro gives the rewards, then the XP (which brings the buttons), and ends.
        // It sets its own navigation button (to the main menu), so it has no back button.
        PrefabContent.Describe<EndScreenMenu>(m =>
        {
            ((GameObject)Field(m, "shareReplay").GetValue(m)).AddComponent<MenuButton>();
            ((UIButton)Field(m, "continueButton").GetValue(m)).gameObject.AddComponent<MenuButton>().functionName = "Next";
            ((UIButton)Field(m, "retryButton").GetValue(m)).gameObject.AddComponent<MenuButton>().functionName = "Retry";
            var animator = m.gameObject.AddComponent<Animator>();
            Field(m, "transitionAnimator").SetValue(m, animator);
            PrefabContent.Raises(animator, "", "GiveReward", "GiveXP", "OnAnimationComplete");
            m.addBackButton = false;
        });
        // The end screen's result badges are buttons.
        PrefabContent.Describe<ParticipantBadge>(b => b.gameObject.AddComponent<MenuButton>());
        // The track is ground: on the track's layer, its mesh a collider.
        PrefabContent.Describe<TrackMesh>(t =>
        {
            t.gameObject.layer = LayerMask.NameToLayer("Track");
            t.gameObject.AddComponent<MeshCollider>();
        });
        // The rider's bones carry the ragdoll's bodies (the rider's origin is where the bike meets the ground),
        // each with a sphere that reports its contacts to the rider; the rider's crash detector is a trigger
        // sphere at the head, moved with the rider.
        PrefabContent.Describe<BikeNode>(n =>
        {
            var r = n.ragdollRider;
            r.transform.parent = n.riderObject.transform;
            var bones = new[]
            {
                (r.head, 0.3f, 7.2f), (r.upperBack, 0.2f, 5.8f), (r.lowerBack, 0f, 4.8f), (r.hip, 0f, 3.9f),
                (r.leftShoulder, 0.4f, 6.5f), (r.rightShoulder, 0.4f, 6.5f), (r.leftElbow, 1.2f, 5.6f), (r.rightElbow, 1.2f, 5.6f),
                (r.leftWrist, 2f, 5.2f), (r.rightWrist, 2f, 5.2f), (r.leftHip, 0.3f, 3.6f), (r.rightHip, 0.3f, 3.6f),
                (r.leftKnee, 1f, 2.4f), (r.rightKnee, 1f, 2.4f), (r.leftFoot, 0.6f, 1.2f), (r.rightFoot, 0.6f, 1.2f),
            };
            foreach (var (body, x, y) in bones)
            {
                body.transform.localPosition = new Vector3(x, y, 0);
                body.gameObject.AddComponent<SphereCollider>();
                body.gameObject.AddComponent<RagdollRiderCollisionDetector>();
            }
            r.bodies = bones.Select(b => b.Item1).ToArray();
            r.joints = bones.Select(b => b.Item1.transform).ToArray();
            var detector = n.riderCrashDetection.transform;
            detector.parent = n.riderObject.transform;
            detector.localPosition = new Vector3(0.3f, 7.2f, 0);
            detector.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            detector.gameObject.AddComponent<SphereCollider>().isTrigger = true;
            // The bike's wheels sit on the bike object (placed at the bike's pivot, a wheel radius below the hubs), a
            // wheelbase apart; the ragdoll bike poses its wheel bodies from them and moves them while it lies.
            foreach (var (wheel, x) in new[] { (n.frontWheel, 2f), (n.rearWheel, -2f) })
            {
                wheel.parent = n.bikeObject.transform;
                wheel.localPosition = new Vector3(x, 1.185f, 0);
            }
            n.ragdollBike.frontWheel = n.frontWheel;
            n.ragdollBike.rearWheel = n.rearWheel;
        });

        // ---- menus, shops and popups

        // The object a GameObject or component field holds; where blank content ends above it, a child named after the field.
        GameObject MenuPart(Component owner, string name, System.Type type = null)
        {
            var f = Field(owner, name);
            var v = f.GetValue(owner);
            if (v is Component) return ((Component)v).gameObject;
            if (v != null) return (GameObject)v;
            var child = new GameObject(name);
            child.transform.SetParent(owner.transform, false);
            f.SetValue(owner, f.FieldType == typeof(GameObject) ? (object)child : child.AddComponent(type ?? f.FieldType));
            return child;
        }
        // The scroll view of a shop's skin panel: the first spring keeps it within bounds, the second clears the buy button.
        void TwoSprings(Component panel)
        {
            var scroll = MenuPart(panel, "scrollView");
            scroll.AddComponent<SpringPanel>();
            scroll.AddComponent<SpringPanel>();
        }
        // A scrolled list of rows: their size, laid out top to bottom, each row from a template carrying T.
        void Rows<T>(Component menu, Vector2 cellSize) where T : Component
        {
            var scroll = (InfiniteScroll)Field(menu, "infiniteScroll").GetValue(menu);
            Field(scroll, "cellSize").SetValue(scroll, cellSize);
            Field(scroll, "arrangement").SetValue(scroll, UIGrid.Arrangement.Vertical);
            MenuPart(scroll, "itemTemplate").AddComponent<T>();
        }

        // The menu system's camera sits on its own object, the menus' UI root, which the menu stack turns off while it is empty
        // (off from the start, as the stack's Awake leaves it) and on at a push: IsActive is whether a menu is up.
        PrefabContent.Describe<MenuSystem>(m =>
        {
            m.gameObject.AddComponent<UIRoot>();
            var stack = m.GetComponent<MenuStack>();
            UnityEngine.Object.DestroyImmediate(stack.menuCamera.gameObject);
            stack.menuCamera = m.gameObject.AddComponent<UICamera>();
            m.gameObject.SetActive(false);
        });

        PrefabContent.Carries("BikeShop", typeof(BikeShopMenu));
        PrefabContent.Carries("RiderShop", typeof(RiderShopMenu));
        PrefabContent.Carries("AccountSettings", typeof(LoginFlowAttach));

        // A shop page's background page is its own (a rider page's bike, a bike page's rider), not the page it is in.
        bool Above(Component page, Component other)
        {
            for (var t = page.transform.parent; t != null; t = t.parent) if (other != null && t == other.transform) return true;
            return false;
        }
        PrefabContent.Describe<RiderShopPage>(p =>
        {
            if (Above(p, p.backgroundBikePage)) p.backgroundBikePage = null;
        });
        PrefabContent.Describe<BikeShopPage>(p =>
        {
            if (Above(p, p.backgroundRiderPage)) p.backgroundRiderPage = null;
            if (p.customizePanel != null) p.customizePanel.bikeShopItem = p.regularBike;   // the skins show on the page's bike
        });
        // The bike and rider cards are prefabs of their own.
        PrefabContent.Describe<BikeShopItem>(item => PrefabContent.Nested(item));
        PrefabContent.Describe<BikeMiniShopItem>(item => PrefabContent.Nested(item));
        PrefabContent.Describe<RiderShopItem>(item =>
        {
            PrefabContent.Nested(item);
            MenuPart(item, "meshRenderer", typeof(SkinnedMeshRenderer));
        });
        PrefabContent.Describe<RiderShopCustomizePanel>(p => TwoSprings(p));
        PrefabContent.Describe<BikeShopCustomizePanel>(p =>
        {
            MenuPart(p, "buyButtonRoot");
            TwoSprings(p);
            // The skins grid sits on the panel's own customization panel.
            var skins = new GameObject("customizationPanel");
            skins.transform.SetParent(p.transform, false);
            p.customizationPanel = skins.AddComponent<UIPanel>();
            skins.AddComponent<BikeShopCustomizeGrid>();
        });

        // The top bar's extra buttons: each is pressed as "OnClickExtraButton" with its 1-based slot; its navigation
        // button as "OnClickNavigationButton".
        PrefabContent.Describe<TopBar>(bar =>
        {
            MenuPart(bar, "navigationButton").AddComponent<MenuButton>().functionName = "NavigationButton";
            var slots = Field(bar, "extraButtons");
            var type = slots.FieldType.GetElementType();
            var buttons = System.Array.CreateInstance(type, 4);
            for (int i = 0; i < buttons.Length; i++)
            {
                var button = new GameObject("ExtraButton" + (i + 1));
                button.transform.SetParent(bar.transform, false);
                var press = button.AddComponent<MenuButton>();
                press.functionName = "ExtraButton";
                press.SetArgument(0, (i + 1).ToString());
                press.clickTarget = bar;
                var slot = System.Activator.CreateInstance(type, true);
                type.GetField("gameObject").SetValue(slot, button);
                type.GetField("icon").SetValue(slot, NGUITools.AddChild<UISprite>(button));
                type.GetField("text").SetValue(slot, NGUITools.AddChild<TurboLabel>(button));
                buttons.SetValue(slot, i);
            }
            slots.SetValue(bar, buttons);
        });

        // The get-gold popup's layouts for 3, 4 and 5 packs ("packs3", ...).
        PrefabContent.Describe<GetGoldPopupPacks>(layout =>
        {
            var packs = new GoldPopupPack[layout.name[layout.name.Length - 1] - '0'];
            for (int i = 0; i < packs.Length; i++) packs[i] = NGUITools.AddChild<GoldPopupPack>(layout.gameObject);
            Field(layout, "packs").SetValue(layout, packs);
        });

        // Each language button holds the marker shown while its language is chosen.
        PrefabContent.Describe<SelectLanguagePopup>(popup =>
        {
            foreach (var f in typeof(SelectLanguagePopup).GetFields())
                if (f.FieldType == typeof(GameObject) && f.Name.EndsWith("Button"))
                    new GameObject("Selected").transform.SetParent(MenuPart(popup, f.Name).transform, false);
        });

        PrefabContent.Describe<TimeAttackMenu>(menu => Rows<TimeAttack.ScrollItem>(menu, new Vector2(1000, 120)));
        PrefabContent.Describe<AchievementsMenu>(menu => Rows<Achievements.ScrollItem>(menu, new Vector2(1000, 160)));
        // A leaderboard's row template is a LeaderboardItem row.
        PrefabContent.Describe<LeaderboardPanel>(panel => MenuPart(panel, "itemTemplate").AddComponent<LeaderboardItem>());

        // The main menu has nothing to go back to: no back button.
        PrefabContent.Describe<MainMenu>(m => m.addBackButton = false);
        // An alert's buttons are clones of its template, each pressed as "OnClickButton" with its action.
        PrefabContent.Describe<MessagePopup>(p => ((MenuButton)Field(p, "buttonTemplate").GetValue(p)).functionName = "Button");
        // The mini shop's offer pages are MiniShopPages (all of them listed); Continue and the rockets' Buy press
        // "OnClickContinue" and "OnClickBuyRockets"; the tutorial's "After" takes its page away and brings Continue in.
        // It sets its own navigation button (hidden in its tutorial), so it has no back button.
        PrefabContent.Describe<MiniShop>(shop =>
        {
            var pages = (System.Collections.Generic.List<MiniShopPage>)Field(shop, "allPages").GetValue(shop);
            foreach (var name in new[] { "nextBikePage", "premiumBikePage", "bikeSkinPage", "riderSkinPage", "rocketsPage", "premiumPage", "shopPage", "starterPackPage", "fullyUpgradePage" })
                pages.Add(MenuPart(shop, name).AddComponent<MiniShopPage>());
            var next = ((UIButton)Field(shop, "continueButton").GetValue(shop)).gameObject;
            next.AddComponent<MenuButton>().functionName = "Continue";
            ((UIButton)Field(shop, "buyRocketsButton").GetValue(shop)).gameObject.AddComponent<MenuButton>().functionName = "BuyRockets";
            var tutorial = (Animator)Field(shop, "tutorialAnimator").GetValue(shop);
            PrefabContent.Sets(tutorial, "After", MenuPart(shop, "tutorialPage"), false);
            PrefabContent.Sets(tutorial, "After", next, true);
            shop.addBackButton = false;
        });
        // The main menu lays its cards out on a grid of DynamicGridItems.
        PrefabContent.Describe<MainMenuCard>(card => card.gameObject.AddComponent<DynamicGridItem>());

        // The vendor sign-in button carries its label.
        PrefabContent.Describe<LoginFlowAttach>(popup => NGUITools.AddChild<TurboLabel>(MenuPart(popup, "vendorSpecificButton")));

        // The track editor scene holds its menu under the menu stack, which starts with it.
        PrefabContent.Describe<TrackEditor>(editor =>
        {
            var menu = MenuSystem.instance.CreateMenu<TrackEditorMenu>();
            menu.tag = "Menu";
            menu.transform.SetParent(MenuSystem.instance.menuStack.transform, false);
            UnityEngine.Object.DestroyImmediate(editor.menu.gameObject);
            editor.menu = menu;
        });
        // The editor's title box shows the title; its palettes hold buttons pressed with their slot on the page.
        PrefabContent.Describe<TrackEditorMenu>(menu =>
        {
            menu.title.transform.SetParent(menu.titleInput.transform, false);
            menu.titleInput.label = menu.title;
            T[] Palette<T>(string click, params System.Type[] with) where T : Component
            {
                var buttons = new T[5];
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i] = NGUITools.AddChild<T>(menu.gameObject);
                    foreach (var t in with) buttons[i].gameObject.AddComponent(t);
                    var press = buttons[i].gameObject.AddComponent<MenuButton>();
                    press.functionName = click;
                    press.SetArgument(0, i.ToString());
                    press.clickTarget = menu;
                }
                return buttons;
            }
            menu.triggerButtons = Palette<TrackTriggerButton>("TrackItem");
            menu.itemButtons = Palette<TrackItemButton>("TrackItem");
            menu.prefabButtons = Palette<TrackPrefabButton>("TrackPrefabItem", typeof(LineRenderer), typeof(UIButton));
        });

        // The level-up popup's animator sits on the popup: its intro counts the level up and ends, "Out" closes it,
        // "Next" shows the next reward.
        PrefabContent.Describe<LevelUpPopup>(popup =>
        {
            var atlases = new UIAtlas[7];   // one per bike, bike1 to bike7
            for (int i = 0; i < atlases.Length; i++) atlases[i] = NGUITools.AddChild<UIAtlas>(popup.gameObject);
            Field(popup, "bikeAtlases").SetValue(popup, atlases);
            // The reward's title counts a premium player's cash up to the total when played.
            ((TurboLabel)Field(popup, "rocketOrMoneyTitleLabel").GetValue(popup)).gameObject.AddComponent<TweenAmountLabel>().enabled = false;
            foreach (var name in new[] { "bikeSkinGrid", "riderSkinGrid" })   // three skin buttons each
            {
                var grid = Field(popup, name).GetValue(popup);
                var slots = Field(grid, "buttons");
                var type = slots.FieldType.GetElementType();
                var buttons = System.Array.CreateInstance(type, 3);
                for (int i = 0; i < buttons.Length; i++)
                {
                    var root = NGUITools.AddChild(popup.gameObject);
                    var button = System.Activator.CreateInstance(type, true);
                    type.GetField("root").SetValue(button, root);
                    type.GetField("highlightedSprite").SetValue(button, NGUITools.AddChild<UISprite>(root));
                    type.GetField("skinSprite").SetValue(button, NGUITools.AddChild<UISprite>(root));
                    buttons.SetValue(button, i);
                }
                slots.SetValue(grid, buttons);
            }
            var animator = popup.gameObject.AddComponent<Animator>();
            Field(popup, "animator").SetValue(popup, animator);
            PrefabContent.Raises(animator, "", "IncreaseLevel", "OnInComplete");
            PrefabContent.Raises(animator, "Out", "OnOutComplete");
            PrefabContent.Raises(animator, "Next", "OnShowNextReward");
        });

        // ---- start, saving, achievement banner, notifications

        // The banner's animator sits on the banner; its "Switch" animation brings in the next queued title.
        PrefabContent.Describe<AchievementNotification>(n =>
        {
            n.achievementAnimator = n.gameObject.AddComponent<Animator>();
            PrefabContent.Raises(n.achievementAnimator, "Switch", "SwitchAchievementText");
        });

        // ---- jam (online)
        // The division card's bars label the divisions they show: three on the three-bar view,
        // two on the two-bar view.
        PrefabContent.Describe<JamCardDivision>(c =>
        {
            JamLabels(c, "bar3Numbers", 3);
            JamLabels(c, "bar2Numbers", 2);
        });
    }

    // A field of the game's class (also a private [SerializeField]) by name.
    static FieldInfo Field(object owner, string name)
    {
        for (var t = owner.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f;
        }
        return null;
    }

    // ---- jam (online): a serialized label array of that many labels, children of the component.
    static void JamLabels(Component c, string field, int count)
    {
        var labels = new TurboLabel[count];
        for (int i = 0; i < count; i++)
        {
            labels[i] = new GameObject(field + i).AddComponent<TurboLabel>();
            labels[i].transform.SetParent(c.transform, false);
        }
        Field(c, field).SetValue(c, labels);
    }
}
