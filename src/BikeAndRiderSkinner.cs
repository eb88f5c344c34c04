#region

using System.Collections.Generic;
using UnityEngine;
using VirtualItems;

#endregion

public static class BikeAndRiderSkinner
{
    /// <summary>
    /// The material is built with the caller's bikeId before GetBikeMesh runs, so if the mesh load
    /// falls back to another bike, that rewrite of bikeId does not change which texture was loaded.
    /// </summary>
    public static void SetBikeSkin(MeshRenderer bikeRenderer, string bikeId, string skinId)
    {
        MeshFilter meshFilter = bikeRenderer.GetComponent<MeshFilter>();

        bikeRenderer.sharedMaterial = GetBikeMaterial(bikeRenderer.sharedMaterial, bikeId, skinId);
        meshFilter.sharedMesh       = GetBikeMesh(ref bikeId);
    }

    /// <summary>
    /// The mesh is loaded first so that a fallback rewrite of bikeId carries into SetBikeMaterial,
    /// and the mesh and materials come from the same bike.
    /// </summary>
    public static void SetBikeSkin(SkinnedMeshRenderer bikeRenderer, string bikeId, string skinId)
    {
        bikeRenderer.sharedMesh  = GetBikeMesh(ref bikeId);
        SetBikeMaterial(bikeRenderer, bikeId, skinId);
    }

    /// <summary>
    /// Makes one copy of each entry in the bike's BikeMaterialSettings.bikeMaterials, all sharing
    /// the same skin texture. The settings are loaded from the mesh path plus "MaterialSettings",
    /// so bikeId "trail" reads "Bikes/trail/trailMaterialSettings".
    /// </summary>
    static void SetBikeMaterial(Renderer bikeRenderer, string bikeId, string skinId)
    {
        var materialSettings = GameResources.LoadFromInternalOrBundle<BikeMaterialSettings>(GetBikeMeshPath(bikeId) + "MaterialSettings", false, true);
        // Both bikeId and skinId are replaced, so GetBikeTexture is asked for the fallback bike's
        // own default skin rather than the requested one.
        if (materialSettings == null)
        {
            // couldn't find this bike's material settings, so we're just gonna assume it's an old bike and assign it the last
            // known defaults
            string lastBikeId = MonoSingleton<VirtualItemList>.instance.lastBike.id;
            Debug.LogWarningFormat("{0} does not have a definition for its materials, trying {1} instead.", bikeId, lastBikeId);
            bikeId = lastBikeId;
            skinId = MonoSingleton<VirtualItemList>.instance.GetDefaultBikeSkin(bikeId);
            materialSettings = GameResources.LoadFromInternalOrBundle<BikeMaterialSettings>(GetBikeMeshPath(bikeId) + "MaterialSettings", false, true);
        }

        // If the fallback settings also fail to load, the renderer keeps its current materials.
        if (materialSettings != null)
        {
            List<Material> baseMaterials = materialSettings.bikeMaterials;
            Texture skinTexture = GetBikeTexture(bikeId, skinId);
            Material[] materials = new Material[baseMaterials.Count];

            for (int i = 0; i < baseMaterials.Count; i++)
            {
                materials[i] = new Material(baseMaterials[i]);
                materials[i].mainTexture = skinTexture;
            }

            bikeRenderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Picks a skin to set up for UI use, only use this for bike intro screens, bike purchases and better showcases
    /// This shouldn't be used in other UI contexts, like misssion intro screens or top scores screens
    /// </summary>
    /// <param name="bikeRenderer"></param>
    /// <param name="bikeId"></param>
    /// <param name="skinId"></param>
    public static void SetBikeUISkin(SkinnedMeshRenderer bikeRenderer, string bikeId, string skinId)
    {
        SetBikeShopSkin(bikeRenderer, bikeId, skinId, skinId);
    }

    public static void SetBikeUISkin(MeshRenderer bikeRenderer, string bikeId, string skinId)
    {
        SetBikeShopSkin(bikeRenderer, bikeId, skinId, skinId);
    }

    /// <summary>
    /// UI callers pass the same skin as both old and new. The mesh is loaded first so its fallback
    /// bikeId is used for both textures. A skinned renderer takes the mesh directly, and other
    /// renderers take it through a MeshFilter on the same GameObject, which is skipped if absent.
    /// </summary>
    public static void SetBikeShopSkin(Renderer bikeRenderer, string bikeId, string oldSkinId, string newSkinId,
        bool blackOutOldSkin = false, bool blackOutNewSkin = false)
    {

        Mesh      mesh            = GetBikeMesh(ref bikeId);
        Texture   oldSkinTexture  = GetBikeTexture(bikeId, oldSkinId);
        Texture   newSkinTexture  = GetBikeTexture(bikeId, newSkinId);

        if (bikeRenderer is SkinnedMeshRenderer)
        {
            SkinnedMeshRenderer skinnedRenderer = bikeRenderer as SkinnedMeshRenderer;
            if (skinnedRenderer != null)
            {
                skinnedRenderer.sharedMesh = mesh;
            }
        }
        else
        {
            var        meshFilter     = bikeRenderer.GetComponent<MeshFilter>();
            if (meshFilter != null)
            {
                meshFilter.sharedMesh = mesh;
            }
        }

        SetBikeShopMaterial(bikeRenderer, bikeId, oldSkinTexture, newSkinTexture, blackOutOldSkin, blackOutNewSkin);
    }

    /// <summary>
    /// Unlike SetBikeMaterial, this has no fallback bike. A missing definition gives an empty
    /// array, and callers then assign no materials. Each entry is a new copy, so callers may edit
    /// it freely.
    /// </summary>
    public static Material[] GetBikeShopMaterials(string bikeId)
    {
        var  materialSettings = GameResources.LoadFromInternalOrBundle<BikeMaterialSettings>(GetBikeMeshPath(bikeId) + "MaterialSettings", false, true);
        if (materialSettings == null)
        {
            Debug.LogError(bikeId + " does not have a definition for its materials");
            return new Material[0];
        }

        List<Material> baseMaterials = materialSettings.bikeUIMaterials;
        Material[] materials = new Material[baseMaterials.Count];

        for (int i = 0; i < baseMaterials.Count; i++)
        {
            materials[i]             = new Material(baseMaterials[i]);
        }

        return materials;
    }

    /// <summary>
    /// The black-out flags go to the shader as 1 or 0 floats. _MainTex/_BlackOut hold the old skin
    /// and _MainTex2/_BlackOut2 hold the new one, on every material slot.
    /// </summary>
    static void SetBikeShopMaterial(Renderer bikeRenderer, string bikeId, Texture oldTexture, Texture newTexture,
        bool blackOutOldTexture = false, bool blackOutNewTexture = false)
    {
        Material[] materials = GetBikeShopMaterials(bikeId);
        for (int i = 0; i < materials.Length; i++)
        {
            materials[i].SetTexture("_MainTex",     oldTexture);
            materials[i].SetFloat("_BlackOut",      blackOutOldTexture ? 1f : 0f);

            materials[i].SetTexture("_MainTex2",    newTexture);
            materials[i].SetFloat("_BlackOut2",     blackOutNewTexture ? 1f : 0f);
        }
        bikeRenderer.sharedMaterials = materials;
    }

    static Material GetBikeMaterial(Material baseMaterial, string bikeId, string skinId)
    {
        Texture skinTexture = GetBikeTexture(bikeId, skinId);

        Material result = new Material(baseMaterial);
        result.SetTexture("_MainTex", skinTexture);
        return result;
    }

    /// <summary>
    /// The skin must start with the prefix-stripped bike name. With bike "trail", "trail_red"
    /// passes, while "road_red" is swapped for the default skin of "trail". If the texture then
    /// fails to load, it retries once with the item's defaultCustomizable skin and returns null if
    /// that also fails. skinId must not be null, because StartsWith is called on it.
    /// </summary>
    public static Texture GetBikeTexture(string bikeId, string skinId)
    {
        string bikeFile       = GetBikeFilename(bikeId);

        if (!skinId.StartsWith(bikeFile))
        {
            // A premium bike tried loading a normal skin, use the default skin instead
            string defaultSkinId = MonoSingleton<VirtualItemList>.instance.GetDefaultBikeSkin(bikeFile);
            Debug.LogWarningFormat("{0} cannot be used on {1}, using {2} instead.", skinId, bikeFile, defaultSkinId);
            skinId = defaultSkinId;
        }

        string path       = GetBikeTexturePath(bikeFile, skinId);
        Texture  texture  = GameResources.LoadTexture<Texture>(path);

        if (texture == null)
        {
            // Player bought a skin, but then deleted that skin from the bundles/resources. Load the default skin.
            var       bike        = (MonoSingleton<VirtualItemList>.instance.GetItem(bikeFile) as VirtualBikeItem);
            string    defaultSkin = bike.defaultCustomizable.id;
            Debug.LogWarningFormat("Unable to load {0}, trying {1} instead.", skinId, defaultSkin);

            path    = GetBikeTexturePath(bikeFile, defaultSkin);
            texture = GameResources.LoadTexture<Texture>(path);
        }

        return texture;
    }

    /// <summary>
    /// Unlike GetBikeTexture, this does no skin check or fallback and goes straight to
    /// Resources.LoadAsync. Callers must check the request's asset for null once it completes.
    /// </summary>
    public static ResourceRequest LoadBikeTextureAsync(string bikeId, string skinId)
    {
        string path = GetBikeTexturePath(bikeId, skinId);
        ResourceRequest  texture  = Resources.LoadAsync<Texture>(path);

        return texture;
    }

    /// <summary>
    /// ("pro_trail", "trail_red") can only reach a path under the stripped bike folder, for example
    /// "Bikes/trail/trail_red" when the id has no prefix.
    /// </summary>
    static string GetBikeTexturePath(string bikeId, string skinId)
    {
        string bikeFile = GetBikeFilename(bikeId);
        return "Bikes/" + bikeFile + "/" + skinId;
    }

    /// <summary>
    /// On a failed load, the caller's bikeId is overwritten with VirtualItemList.lastBike's id
    /// through ref and loaded once more. The result can still be null.
    /// </summary>
    public static Mesh GetBikeMesh(ref string bikeId)
    {
        string path = GetBikeMeshPath(bikeId);
        Mesh mesh   = GameResources.LoadFromInternalOrBundle<Mesh>(path, false, true);

        if (mesh == null)
        {
            string newBikeId = MonoSingleton<VirtualItemList>.instance.lastBike.id;
            Debug.LogWarningFormat("Unable to load mesh for {0}, trying {1} instead.", bikeId, newBikeId);
            bikeId = newBikeId;
            path   = GetBikeMeshPath(bikeId);
            mesh   = GameResources.LoadFromInternalOrBundle<Mesh>(path, false, true);
        }

        return mesh;
    }

    public static ResourceRequest LoadBikeMeshAsync(string bikeId)
    {
        string       path = GetBikeMeshPath(bikeId);
        ResourceRequest mesh = Resources.LoadAsync<Mesh>(path);

        return mesh;
    }

    /// <summary>
    /// The mesh shares its folder's name, so "trail" maps to "Bikes/trail/trail".
    /// </summary>
    static string GetBikeMeshPath(string bikeId)
    {
        string bikeFile = GetBikeFilename(bikeId);
        return "Bikes/" + bikeFile + "/" + bikeFile;
    }

    /// <summary>
    /// Only one prefix is removed, and "premium_" is checked before "pro_". A null id gives null,
    /// which the path builders then concatenate as an empty segment.
    /// </summary>
    public static string GetBikeFilename(string bikeId)
    {
        if(bikeId == null)
        {
            return null;
        }

        if (bikeId.StartsWith("premium_"))
        {
            return StringUtil.SubstringAfter(bikeId, "premium_");
        }

        if (bikeId.StartsWith("pro_"))
        {
            return StringUtil.SubstringAfter(bikeId, "pro_");
        }
        else
        {
            return bikeId;
        }
    }

    /// <summary>
    /// Rider ids are used as given, with no prefix stripping. Both fallbacks ask
    /// GetDefaultRiderSkin, so a default skin that is missing from resources yields null.
    /// </summary>
    public static Texture GetRiderTexture(string riderId, string skinId)
    {
        if (!skinId.StartsWith(riderId))
        {
            // Use the appropriate skin
            string defaultSkinId = MonoSingleton<VirtualItemList>.instance.GetDefaultRiderSkin(riderId);
            Debug.LogWarningFormat("{0} cannot be used on {1}, using {2} instead.", skinId, riderId, defaultSkinId);
            skinId = defaultSkinId;
        }

        string path       = GetRiderTexturePath(riderId, skinId);
        Texture  texture  = GameResources.LoadTexture<Texture>(path);
        if (texture == null)
        {
            // Player bought a skin, but then deleted that skin from the bundles/resources. Load the default skin.
            string defaultSkinId = MonoSingleton<VirtualItemList>.instance.GetDefaultRiderSkin(riderId);
            Debug.LogWarningFormat("Unable to load {0}, trying {1} instead.", skinId, defaultSkinId);

            path    = GetRiderTexturePath(riderId, defaultSkinId);
            texture = GameResources.LoadTexture<Texture>(path);
        }

        return texture;
    }

    public static ResourceRequest LoadRiderTextureAsync(string riderId, string skinId)
    {
        string path = GetRiderTexturePath(riderId, skinId);
        ResourceRequest  texture  = Resources.LoadAsync<Texture>(path);

        return texture;
    }

    static string GetRiderTexturePath(string riderId, string skinId)
    {
        return "Riders/" + riderId + "/" + skinId;
    }

    /// <summary>
    /// The rider fallback uses VirtualItemList.firstRider, while bikes fall back to lastBike. The
    /// caller's riderId is rewritten through ref.
    /// </summary>
    public static Mesh GetRiderMesh(ref string riderId)
    {
        string path = GetRiderMeshPath(riderId);
        Mesh mesh   = GameResources.LoadFromInternalOrBundle<Mesh>(path, false, true);
        if (mesh == null)
        {
            string newRiderId = MonoSingleton<VirtualItemList>.instance.firstRider.id;
            Debug.LogWarningFormat("Unable to load mesh for {0}, trying {1} instead.", riderId, newRiderId);

            riderId   = newRiderId;
            path      = GetRiderMeshPath(newRiderId);
            mesh      = GameResources.LoadFromInternalOrBundle<Mesh>(path, false, true);
        }

        return mesh;
    }

    public static ResourceRequest LoadRiderMeshAsync(string riderId)
    {
        string path = GetRiderMeshPath(riderId);
        ResourceRequest mesh = Resources.LoadAsync<Mesh>(path);

        return mesh;
    }

    static string GetRiderMeshPath(string riderId)
    {
        return "Riders/" + riderId + "/" + riderId;
    }

    /// <summary>
    /// Only a SkinnedMeshRenderer gets a new mesh, and other renderers keep theirs. The mesh is
    /// loaded before the texture so a fallback riderId also picks the texture folder. The material
    /// is a copy of the renderer's current one.
    /// </summary>
    public static void SetRiderSkin(Renderer riderRenderer, string riderId, string skinId)
    {
        var      riderSkinned = riderRenderer as SkinnedMeshRenderer;
        if (riderSkinned != null)
        {
            Mesh mesh = GetRiderMesh(ref riderId);
            riderSkinned.sharedMesh = mesh;
        }

        Material  material  = new Material(riderRenderer.sharedMaterial);
        Texture      texture   = GetRiderTexture(riderId, skinId);
        material.SetTexture("_MainTex", texture);
        riderRenderer.sharedMaterial = material;
    }

    /// <summary>
    /// Picks a skin to set up for UI use, only use this for rider intro screens, rider purchases and better showcases
    /// This shouldn't be used in other UI contexts, like misssion intro screens or top scores screens
    /// </summary>
    /// <param name="riderRenderer">Rider renderer.</param>
    /// <param name="riderId">Rider identifier.</param>
    /// <param name="skinId">Skin identifier.</param>
    public static void SetRiderUISkin(Renderer riderRenderer, string riderId, string skinId)
    {
        SetRiderShopSkin(riderRenderer, riderId, skinId, skinId);
    }

    /// <summary>
    /// Unlike SetRiderSkin, the base comes from the ShopRiderMaterial asset rather than the
    /// renderer, so any previous material on the renderer is ignored.
    /// </summary>
    public static void SetRiderShopSkin(Renderer riderRenderer, string riderId, string oldSkinId, string newSkinId, bool blackOutOldSkin = false, bool blackOutNewSkin = false)
    {
        var      riderSkinned = riderRenderer as SkinnedMeshRenderer;
        if (riderSkinned != null)
        {
            Mesh mesh = GetRiderMesh(ref riderId);
            riderSkinned.sharedMesh = mesh;
        }

        Material baseMaterial    = GetRiderShopMaterial();
        Material  material       = new Material(baseMaterial);

        Texture   oldSkinTexture = GetRiderTexture(riderId, oldSkinId);
        Texture   newSkinTexture = GetRiderTexture(riderId, newSkinId);

        material.SetTexture("_MainTex",     oldSkinTexture);
        material.SetFloat("_BlackOut",      blackOutOldSkin ? 1f : 0f);

        material.SetTexture("_MainTex2",    newSkinTexture);
        material.SetFloat("_BlackOut2",     blackOutNewSkin ? 1f : 0f);

        riderRenderer.sharedMaterial   = material;
    }

    /// <summary>
    /// This returns the loaded asset itself, not a copy, so edits to it are not confined to one
    /// renderer.
    /// </summary>
    public static Material GetRiderMaterial()
    {
        Material baseMaterial    = GameResources.LoadFromInternalOrBundle<Material>("Riders/RiderMaterial", false, true);
        return baseMaterial;
    }

    public static Material GetRiderUIMaterial()
    {
        Material baseMaterial = GameResources.LoadFromInternalOrBundle<Material>("Riders/RiderUIMaterial", false, true);
        return baseMaterial;
    }

    public static Material GetRiderShopMaterial()
    {
        Material baseMaterial = GameResources.LoadFromInternalOrBundle<Material>("Riders/ShopRiderMaterial", false, true);
        return baseMaterial;
    }
}
