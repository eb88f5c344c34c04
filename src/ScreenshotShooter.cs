/*
 * Renders one frame of a camera into an off-screen texture and hands it to a callback, either at
 * once or after a countdown. Create attaches the component to the camera's own GameObject, which
 * is what lets Unity call OnPreRender and OnPostRender for it. A shot is flagged by
 * TakeScreenshotNow, which also hides the HUD camera. The render hooks then send that frame into
 * the texture, restore the camera, call back and show the HUD again.
 */
using UnityEngine;
using System;

public class ScreenshotShooter : MonoBehaviour
{
    RenderTexture texture;

    Camera screenshotCamera;
    Camera hudCamera;

    bool takeScreenshot;

    Action<Texture> onScreenshot;
    float countdown;

    public static ScreenshotShooter Create(Camera camera, Camera hudCamera, int width, int height)
    {
        ScreenshotShooter re = camera.gameObject.AddComponent<ScreenshotShooter>();
        re.Init(camera, hudCamera, width, height);
        return re;
    }

    void Init(Camera camera, Camera hudCamera, int width, int height)
    {
        this.hudCamera = hudCamera;

        // Set camera
        screenshotCamera = camera;
        
        // Init texture
        texture = new RenderTexture(width, height, 24, RenderTextureFormat.Default);
    }

    public void TakeScreenshot(Action<Texture> onScreenshot, float countdown = 0f)
    {
        if(countdown > 0f)
        {
            this.countdown = countdown;
        }
        else
        {
            TakeScreenshotNow();
        }
        // The callback is stored after TakeScreenshotNow, but it is only called in OnPostRender,
        // by which point it has been set.
        this.onScreenshot = onScreenshot;
    }

    void TakeScreenshotNow()
    {
        takeScreenshot = true;
        hudCamera.enabled = false;
    }

    void Update()
    {
        if(countdown > 0f)
        {
            countdown -= Time.deltaTime;
            if(countdown <= 0f)
            {
                TakeScreenshotNow();
            }
        }
    }

    void OnPreRender()
    {
        if (takeScreenshot)
        {
            // The target is switched only for the flagged frame, and OnPostRender puts it back to
            // the screen.
            screenshotCamera.targetTexture = texture;
        }
    }

    void OnPostRender()
    {
        if (takeScreenshot)
        {
            screenshotCamera.targetTexture = null;

            onScreenshot(texture);

            hudCamera.enabled = true;
            takeScreenshot = false;
        }
    }
}
