/*
 * Shares rendered number plate textures by text and scale, counting the users that hold each one.
 * StartRenderPlateIfNecessary spawns one renderer per new key, and PollPlate swaps that renderer
 * for its finished texture. ReleasePlate frees the renderer or texture once every start call has
 * been matched by a release.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlateRenderManager : MonoSingleton<PlateRenderManager>
{
    private class Blob
    {
        public RenderPlate plate;
        public Texture2D texture;
        /// <summary>
        /// Counts the outstanding start calls, starting at 1 for the call that created the blob.
        /// </summary>
        private int count;

        public Blob(RenderPlate plate)
        {
            this.plate = plate;
            texture = null;
            count = 1;
        }

        public void IncreaseCount()
        {
            count++;
        }

        public int DecreaseCount()
        {
            return --count;
        }
    }

    Dictionary<string, Blob> blobs = new Dictionary<string, Blob>();

    public void StartRenderPlateIfNecessary(string plateText, float scale)
    {
        // Scale is part of the key, so the same text at two scales renders twice. With a scale of
        // 1.5, the text "AB12" becomes the key "AB12(1500)".
        string plateKey = plateText + ScaleToString(scale);
        if (blobs.ContainsKey(plateKey))
        {
            blobs[plateKey].IncreaseCount();
        }
        else
        {
            var prefab = GameResources.LoadPrefab("Number Plate Renderer");
            var go = (GameObject)Instantiate(prefab);
            var plate = go.GetComponent<RenderPlate>();
            plate.CreateOverlay(plateText, -15, scale);
            blobs[plateKey] = new Blob(plate);
        }
    }

    public static string ScaleToString(float scale)
    {
        // Rounds to thousandths so that tiny float differences share a key; both 1.0004 and 1.0
        // give "(1000)".
        return "(" + Mathf.RoundToInt(scale * 1000) + ")";
    }

    public Texture2D PollPlate(string plateText, float scale)
    {
        plateText += ScaleToString(scale);
        var texture = (Texture2D)null;
        if (blobs.ContainsKey(plateText))
        {
            var blob = blobs[plateText];
            // Returns null for unknown keys and until the renderer reports a texture. Once it
            // does, the renderer object is destroyed at once and only the texture is kept.
            if (blob.texture == null)
            {
                blob.texture = blob.plate.GetTextureIfReady();
                if (blob.texture != null)
                {
                    DestroyImmediate(blob.plate.gameObject);
                    blob.plate = null;
                }
            }
            texture = blob.texture;
        }
        return texture;
    }

    public void ReleasePlate(string plateText, float scale)
    {
        plateText += ScaleToString(scale);
        if (!string.IsNullOrEmpty(plateText) && blobs.ContainsKey(plateText))
        {
            // The entry is dropped when the count reaches zero, together with its render object or texture.
            if (blobs[plateText].DecreaseCount() <= 0)
            {
                var blob = blobs[plateText];
                if (blob.plate != null)
                    Destroy(blob.plate.gameObject);
                if (blob.texture != null)
                    Destroy(blob.texture);
                blobs.Remove(plateText);
            }
        }
    }
}
