/*
 * Animated backdrop for the track preview. SetupBackground creates a tiled sprite the size of the
 * track plus a 300-unit margin and stretches a horizontal line across it. Once the sprite exists,
 * Update ping-pongs the background and line colors and moves the line downward, jumping it back to
 * the top after it passes the bottom.
 */
using UnityEngine;

public class TrackPreviewBackground : MonoBehaviour {
	public float colorTweenSpeed = 0.5f;
	public float lineMoveSpeed = 50f;
	private float timer;
	public Color backgroundStartColor;
	public Color backgroundEndColor;
	public Color lineStartColor;
	public Color lineEndColor;
	private AlneZo.Sprite sprite;
	private Material spriteMaterial;
	private Material lineMaterial;
	private Color backgroundColor;
	private Color lineColor;
	private float lineMaxY;
	private float lineMinY;
	private float linePosY;

	public Transform line;

	// Update is called once per frame
	void Update () {
		if (sprite) {
			// PingPong gives a 0..1..0 ramp. At speed 0.5, one full color cycle takes 4 seconds.
			timer = Mathf.PingPong(Time.time * colorTweenSpeed, 1);
			backgroundColor = Color.Lerp(backgroundStartColor,backgroundEndColor, timer);
			lineColor = Color.Lerp (lineStartColor, lineEndColor, timer);
			spriteMaterial.SetColor("_Color", backgroundColor);
			lineMaterial.SetColor ("_Color", lineColor);

			if (linePosY > lineMinY) {
				linePosY -= Time.deltaTime * lineMoveSpeed;
			} else {
				linePosY = lineMaxY;
			}
			line.position = new Vector3 (line.position.x, linePosY, line.position.z);


		}
	}

	public void SetupBackground (Vector3 trackSize, Vector3 trackCenter) {
		sprite = AlneZo.Sprite.Create("Background", "Backgrounds/holodeck/holodeck", "Materials/TexturedWithColor");
        sprite.transform.parent = transform;
        sprite.name = "Sprite";
		Vector2 size = sprite.size = trackSize + new Vector3(300, 300, 0);
		line.localScale = new Vector3 (size.x, 3, 1);
		sprite.transform.position = new Vector3(trackCenter.x, 0, 15);
		// The line starts at half the sprite height. For example, a track 200 high gives a size.y
		// of 500, so the line starts at y 250.
		lineMaxY = size.y * 0.5f;
		lineMinY -= lineMaxY;
		linePosY = lineMaxY;
		line.position = new Vector3 (trackCenter.x, linePosY, 0);

		sprite.ReMesh();
		sprite.initialized = true;
		sprite.SetTextureScale(new Vector2(size.x / 5f, size.y / 5f));
		// Renderer.material returns a per-renderer instance, so the color changes in Update don't
		// touch the shared material assets.
		spriteMaterial = sprite.GetComponent<Renderer> ().material;
		lineMaterial = line.GetComponent<Renderer> ().material;
	}
}
