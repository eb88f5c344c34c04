// Stand-in for the NGUI UI toolkit (widgets): plain replacement so the game's code runs; not NGUI's code.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
    [Serializable]
    public class AnchorPoint
    {
        public Transform target;
        public float relative;
        public int absolute;
        [NonSerialized] public UIRect rect;
        public AnchorPoint() { }
        public AnchorPoint(float relative) { this.relative = relative; }
        public void Set(float relative, float absolute) { this.relative = relative; this.absolute = Mathf.FloorToInt(absolute + 0.5f); }
        public void Set(Transform target, float relative, float absolute) { this.target = target; Set(relative, absolute); }
    }

    /// <summary>
    /// Anchors are only stored: nothing here moves or resizes a rect from them, whereas NGUI
    /// updates anchored rects from their targets.
    /// </summary>
    public AnchorPoint leftAnchor = new AnchorPoint(0f);
    public AnchorPoint rightAnchor = new AnchorPoint(1f);
    public AnchorPoint bottomAnchor = new AnchorPoint(0f);

    public Transform cachedTransform { get { return transform; } }
    public UIRoot root { get { return NGUITools.FindInParents<UIRoot>(gameObject); } }

    public abstract float alpha { get; set; }
    public abstract Vector3[] localCorners { get; }
    public abstract Vector3[] worldCorners { get; }
    public abstract void SetRect(float x, float y, float width, float height);
}

public class UIWidget : UIRect
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum AspectRatioSource { Free, BasedOnWidth, BasedOnHeight }
    public delegate void OnDimensionsChanged();

    [SerializeField] protected Color mColor = Color.white;
    [SerializeField] protected Pivot mPivot = Pivot.Center;
    [SerializeField] protected int mWidth = 100;
    [SerializeField] protected int mHeight = 100;
    [SerializeField] protected int mDepth;
    [NonSerialized] protected Material mMat;
    [NonSerialized] protected Texture mTex;

    public AspectRatioSource keepAspectRatio = AspectRatioSource.Free;
    public float aspectRatio = 1f;
    public bool autoResizeBoxCollider;
    public OnDimensionsChanged onChange;
    [NonSerialized] public int changeCount;

    public Color color { get { return mColor; } set { mColor = value; MarkAsChanged(); } }
    public override float alpha { get { return mColor.a; } set { mColor.a = value; MarkAsChanged(); } }
    public Pivot pivot { get { return mPivot; } set { mPivot = value; MarkAsChanged(); } }
    public int depth { get { return mDepth; } set { mDepth = value; MarkAsChanged(); } }
    public virtual int minWidth { get { return 2; } }
    public virtual int minHeight { get { return 2; } }
    public Vector2 pivotOffset { get { return NGUIMath.GetPivotOffset(mPivot); } }

    public int width
    {
        get { return mWidth; }
        // Every set, even to the same value, goes through DimensionsChanged, so changeCount and
        // onChange move; NGUI's setter skips an unchanged width and one set while the aspect ratio
        // follows the height.
        set
        {
            mWidth = Mathf.Max(value, minWidth);
            if (keepAspectRatio == AspectRatioSource.BasedOnWidth) mHeight = Mathf.Max(Mathf.RoundToInt(mWidth / aspectRatio), minHeight);
            else if (keepAspectRatio == AspectRatioSource.Free) aspectRatio = (float)mWidth / mHeight;
            DimensionsChanged();
        }
    }

    public int height
    {
        get { return mHeight; }
        // As with width, NGUI ignores an unchanged height or one set while the aspect ratio
        // follows the width, while here both go through.
        set
        {
            mHeight = Mathf.Max(value, minHeight);
            if (keepAspectRatio == AspectRatioSource.BasedOnHeight) mWidth = Mathf.Max(Mathf.RoundToInt(mHeight * aspectRatio), minWidth);
            else if (keepAspectRatio == AspectRatioSource.Free) aspectRatio = (float)mWidth / mHeight;
            DimensionsChanged();
        }
    }

    public void SetDimensions(int w, int h)
    {
        mWidth = Mathf.Max(w, minWidth);
        mHeight = Mathf.Max(h, minHeight);
        if (keepAspectRatio == AspectRatioSource.Free) aspectRatio = (float)mWidth / mHeight;
        DimensionsChanged();
    }

    void DimensionsChanged()
    {
        if (autoResizeBoxCollider) ResizeCollider();
        MarkAsChanged();
        if (onChange != null) onChange();
    }

    public virtual Vector4 drawingDimensions
    {
        get
        {
            Vector2 p = pivotOffset;
            float x0 = -p.x * mWidth, y0 = -p.y * mHeight;
            return new Vector4(x0, y0, x0 + mWidth, y0 + mHeight);
        }
    }

    public override Vector3[] localCorners
    {
        get
        {
            Vector4 d = drawingDimensions;
            return new[] { new Vector3(d.x, d.y, 0f), new Vector3(d.x, d.w, 0f), new Vector3(d.z, d.w, 0f), new Vector3(d.z, d.y, 0f) };
        }
    }

    public override Vector3[] worldCorners
    {
        get
        {
            Vector3[] c = localCorners;
            for (int i = 0; i < 4; i++) c[i] = transform.TransformPoint(c[i]);
            return c;
        }
    }

    // The widget's corners as bounds in relativeParent's space (its own space when null).
    public Bounds CalculateBounds(Transform relativeParent)
    {
        Vector3[] c = relativeParent == null ? localCorners : worldCorners;
        if (relativeParent != null) for (int i = 0; i < 4; i++) c[i] = relativeParent.InverseTransformPoint(c[i]);
        var b = new Bounds(c[0], Vector3.zero);
        for (int i = 1; i < 4; i++) b.Encapsulate(c[i]);
        return b;
    }

    public override void SetRect(float x, float y, float width, float height)
    {
        Vector2 p = pivotOffset;
        transform.localPosition = new Vector3(Mathf.Floor(x + p.x * width + 0.5f), Mathf.Floor(y + p.y * height + 0.5f), transform.localPosition.z);
        SetDimensions(Mathf.FloorToInt(width + 0.5f), Mathf.FloorToInt(height + 0.5f));
    }

    public virtual Material material { get { return mMat; } set { mMat = value; MarkAsChanged(); } }
    public virtual Texture mainTexture
    {
        get { return mTex != null ? mTex : (material != null ? material.mainTexture : null); }
        set { mTex = value; MarkAsChanged(); }
    }
    public virtual Shader shader { get { return material != null ? material.shader : null; } set { } }

    /// <summary>
    /// Only counts changes, and no geometry is built or drawn, unlike NGUI, where this marks the
    /// widget for a rebuild by its panel.
    /// </summary>
    public virtual void MarkAsChanged() { changeCount++; }
    public virtual void MakePixelPerfect()
    {
        Vector3 p = transform.localPosition;
        transform.localPosition = new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), Mathf.Round(p.z));
    }

    public void ResizeCollider()
    {
        var box = GetComponent<BoxCollider>();
        if (box == null) return;
        Vector4 d = drawingDimensions;
        box.center = new Vector3((d.x + d.z) * 0.5f, (d.y + d.w) * 0.5f, box.center.z);
        box.size = new Vector3(d.z - d.x, d.w - d.y, box.size.z);
    }

    public static int FullCompareFunc(UIWidget left, UIWidget right) { return left.depth.CompareTo(right.depth); }
}

public class UIWidgetContainer : MonoBehaviour { }

[Serializable]
public class UISpriteData
{
    public string name = "Sprite";
    public int x, y, width, height;
    public int borderLeft, borderRight, borderTop, borderBottom;
    public int paddingLeft, paddingRight, paddingTop, paddingBottom;
    public bool hasBorder { get { return (borderLeft | borderRight | borderTop | borderBottom) != 0; } }
}

public class UIAtlas : MonoBehaviour
{
    [SerializeField] Material material;
    [SerializeField] List<UISpriteData> mSprites = new List<UISpriteData>();
    [SerializeField] float mPixelSize = 1f;

    public Material spriteMaterial { get { return material; } set { material = value; } }
    public Texture texture { get { return material != null ? material.mainTexture : null; } }
    public List<UISpriteData> spriteList { get { return mSprites; } set { mSprites = value ?? new List<UISpriteData>(); } }
    public float pixelSize { get { return mPixelSize; } set { mPixelSize = Mathf.Clamp(value, 0.25f, 4f); } }

    public UISpriteData GetSprite(string name)
    {
        if (string.IsNullOrEmpty(name) || mSprites == null) return null;
        for (int i = 0; i < mSprites.Count; i++)
            if (mSprites[i] != null && mSprites[i].name == name) return mSprites[i];
        return null;
    }

    // Present in the game's NGUI copy: picks the texture variant for the configured quality.
    // Textures here are blank placeholders, so there is nothing to swap.
    public void SetTextureQuality() { }
}

public class UISprite : UIWidget
{
    public enum Type { Simple, Sliced, Tiled, Filled, Advanced }

    [SerializeField] UIAtlas mAtlas;
    [SerializeField] string mSpriteName = "";
    [SerializeField] Type mType = Type.Simple;
    [SerializeField] float mFillAmount = 1f;
    [SerializeField] bool mInvert;

    public UIAtlas atlas { get { return mAtlas; } set { mAtlas = value; MarkAsChanged(); } }
    public string spriteName { get { return mSpriteName; } set { mSpriteName = value; MarkAsChanged(); } }
    public Type type { get { return mType; } set { mType = value; MarkAsChanged(); } }
    public float fillAmount { get { return mFillAmount; } set { mFillAmount = Mathf.Clamp01(value); MarkAsChanged(); } }

    public UISpriteData GetAtlasSprite() { return mAtlas != null ? mAtlas.GetSprite(mSpriteName) : null; }

    public override Material material { get { return mAtlas != null ? mAtlas.spriteMaterial : base.material; } set { base.material = value; } }
    public override Texture mainTexture { get { return material != null ? material.mainTexture : null; } set { } }

    public override void MakePixelPerfect()
    {
        base.MakePixelPerfect();
        UISpriteData sd = GetAtlasSprite();
        if (sd == null || (mType != Type.Simple && mType != Type.Filled)) return;
        int w = Mathf.Max(Mathf.RoundToInt((sd.width + sd.paddingLeft + sd.paddingRight) * (mAtlas.pixelSize)), minWidth);
        int h = Mathf.Max(Mathf.RoundToInt((sd.height + sd.paddingTop + sd.paddingBottom) * (mAtlas.pixelSize)), minHeight);
        if (keepAspectRatio == AspectRatioSource.Free) SetDimensions(w, h);
        else if (keepAspectRatio == AspectRatioSource.BasedOnWidth) { aspectRatio = (float)w / h; width = w; }
        else { aspectRatio = (float)w / h; height = h; }
    }
}

public class UITexture : UIWidget
{
    [SerializeField] Texture mTexture;
    [SerializeField] Rect mRect = new Rect(0f, 0f, 1f, 1f);
    [NonSerialized] Shader mShader;

    public override Texture mainTexture
    {
        get { return mTexture != null ? mTexture : (mMat != null ? mMat.mainTexture : null); }
        set { mTexture = value; MarkAsChanged(); }
    }
    public override Material material { get { return mMat; } set { mMat = value; MarkAsChanged(); } }
    public override Shader shader { get { return mMat != null ? mMat.shader : mShader; } set { mShader = value; } }

    public override void MakePixelPerfect()
    {
        base.MakePixelPerfect();
        Texture tex = mainTexture;
        if (tex != null && tex.width > 0 && tex.height > 0)
            SetDimensions(Mathf.RoundToInt(tex.width * mRect.width), Mathf.RoundToInt(tex.height * mRect.height));
    }
}

[Serializable]
public class BMGlyph
{
    public int index, x, y, width, height, offsetX, offsetY, advance, channel;
    public List<int> kerning;
}

[Serializable]
public class BMFont
{
    [SerializeField] int mSize = 16;
    [SerializeField] int mBase;
    [SerializeField] int mWidth;
    [SerializeField] int mHeight;
    [SerializeField] string mSpriteName = "";
    [SerializeField] List<BMGlyph> mSaved = new List<BMGlyph>();
    [NonSerialized] Dictionary<int, BMGlyph> mDict;

    public BMGlyph GetGlyph(int index, bool createIfMissing)
    {
        if (mDict == null || mDict.Count != mSaved.Count)
        {
            mDict = new Dictionary<int, BMGlyph>();
            foreach (var g in mSaved) mDict[g.index] = g;
        }
        BMGlyph glyph;
        if (mDict.TryGetValue(index, out glyph)) return glyph;
        if (!createIfMissing) return null;
        glyph = new BMGlyph { index = index };
        mSaved.Add(glyph);
        mDict[index] = glyph;
        return glyph;
    }
}

public class UIFont : MonoBehaviour
{
    [SerializeField] Material mMat;
    [SerializeField] BMFont mFont = new BMFont();

    public BMFont bmFont { get { return mFont; } set { mFont = value; } }
    public Material material { get { return mMat; } set { mMat = value; } }

    static UIFont sBlank;
    internal static UIFont blank
    {
        get
        {
            if (sBlank == null)
            {
                var go = new GameObject("BlankFont");
                DontDestroyOnLoad(go);
                sBlank = go.AddComponent<UIFont>();
            }
            return sBlank;
        }
    }
}

public class UILabel : UIWidget
{
    public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

    [SerializeField] UIFont mFont;
    [SerializeField] Font mTrueTypeFont;
    [SerializeField] string mText = "";
    [SerializeField] int mFontSize = 16;
    [SerializeField] bool mEncoding = true;
    [SerializeField] int mMaxLineCount;
    [SerializeField] Color mEffectColor = Color.black;
    [SerializeField] Vector2 mEffectDistance = Vector2.one;
    [SerializeField] Overflow mOverflow = Overflow.ShrinkContent;
    [SerializeField] int mSpacingX, mSpacingY;

    // A label without any font gets a shared blank bitmap font (the font asset is missing here).
    public UIFont bitmapFont
    {
        get { if (mFont == null && mTrueTypeFont == null) mFont = UIFont.blank; return mFont; }
        set { mFont = value; MarkAsChanged(); }
    }
    public string text
    {
        get { return mText; }
        set { mText = value ?? ""; MarkAsChanged(); if (mOverflow == Overflow.ResizeFreely) MakePixelPerfect(); }
    }
    public bool supportEncoding { get { return mEncoding; } set { mEncoding = value; MarkAsChanged(); } }
    public Color effectColor { get { return mEffectColor; } set { mEffectColor = value; MarkAsChanged(); } }

    public override Material material { get { return mFont != null ? mFont.material : base.material; } set { base.material = value; } }

    // Printed size is estimated: half the font size per visible character, one font size per line.
    public Vector2 printedSize
    {
        get
        {
            string[] lines = ProcessText().Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, (mEncoding ? StripSymbols(l) : l).Length);
            return new Vector2(longest * (mFontSize * 0.5f + mSpacingX), lines.Length * (mFontSize + mSpacingY));
        }
    }

    /// <summary>
    /// Only cuts the text to mMaxLineCount lines, with no wrapping to the widget's width and no
    /// shrinking or clamping by overflow as NGUI's label processing does.
    /// </summary>
    public string ProcessText()
    {
        string s = mText ?? "";
        if (mMaxLineCount > 0)
        {
            string[] lines = s.Split('\n');
            if (lines.Length > mMaxLineCount) s = string.Join("\n", lines, 0, mMaxLineCount);
        }
        return s;
    }

    public override void MakePixelPerfect()
    {
        base.MakePixelPerfect();
        Vector2 size = printedSize;
        if (mOverflow == Overflow.ResizeFreely) SetDimensions(Mathf.Max(Mathf.CeilToInt(size.x), minWidth), Mathf.Max(Mathf.CeilToInt(size.y), minHeight));
        else if (mOverflow == Overflow.ResizeHeight) height = Mathf.Max(Mathf.CeilToInt(size.y), minHeight);
    }

    // Removes NGUI colour and style codes such as [ff0000], [-], [b], [/b].
    public static string StripSymbols(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '[')
            {
                int end = text.IndexOf(']', i + 1);
                if (end > i && IsSymbol(text.Substring(i + 1, end - i - 1))) { i = end; continue; }
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    static bool IsSymbol(string s)
    {
        if (s == "-" || s == "b" || s == "/b" || s == "i" || s == "/i" || s == "u" || s == "/u" || s == "s" || s == "/s" || s == "sub" || s == "/sub" || s == "sup" || s == "/sup" || s == "c" || s == "/c" || s == "/url") return true;
        if (s.StartsWith("url=")) return true;
        if (s.Length != 2 && s.Length != 6 && s.Length != 8) return false;
        foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
        return true;
    }
}
