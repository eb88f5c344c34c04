/*
 * Works on pixel arrays: premultiplying alpha, alpha-blending one image over another, applying an
 * overlay blend through a mask, and converting between colours and six-digit hex.
 */
using System.Globalization;
using UnityEngine;

public static class ColorUtil
{
    /// <summary>
    /// Scales RGB by alpha in place. (1, 0.5, 0, 0.5) becomes (0.5, 0.25, 0, 0.5).
    /// </summary>
    public static void PremultiplyAlpha( Color[] data )
    {
        for( int i = 0, n = data.Length; i < n; i++ )
        {
            float a = data[i].a;
            data[i].r *= a;
            data[i].g *= a;
            data[i].b *= a;
        }   
    }
    
    /// <summary>
    /// Blends overlay over base in integer maths, with tA being the combined alpha times 255.
    /// Example: base (0, a 255) under overlay (r 255, a 128) gives tA = 65025, r = 128, a = 255.
    /// Pixels where both are transparent are skipped. Only the length of the shorter array is
    /// processed.
    /// </summary>
    public static void AlphaBlend( Color32[] baseData, Color32[] overlay )
    {
        for( int i = 0, n = baseData.Length; i < n && i < overlay.Length; i++ )
        {
            int oA = overlay[i].a;
            int tA = baseData[i].a * (255 - oA) + oA * 255;
            if (tA == 0)
                continue;
            baseData[i].r = (byte)( ( baseData[i].r * baseData[i].a * (255 - oA) + overlay[i].r * oA * 255 ) / tA );
            baseData[i].g = (byte)( ( baseData[i].g * baseData[i].a * (255 - oA) + overlay[i].g * oA * 255 ) / tA );
            baseData[i].b = (byte)( ( baseData[i].b * baseData[i].a * (255 - oA) + overlay[i].b * oA * 255 ) / tA );
            baseData[i].a = (byte)( tA / 255 );
        }
    }
    
    //Optimized  version
    public static void AlphaBlend( float alpha, Color32[] overlay, Rect overlayRect, Color32[] dst, Rect dstRect, int offset_x, int offset_y )
    {
        // Overlay pixel (x, y) lands at dst column x + offset_x and row y − offset_y. Negative
        // indices skip the pixel. An index past either array ends the current row only.
        int overlayXBound =  Mathf.RoundToInt(overlayRect.width);
        int dstXBound = Mathf.RoundToInt(dstRect.width);
        alpha = Mathf.Clamp01(alpha);
        for( int y = 0; y < overlayRect.height; y++ )
        {        
            for( int x = 0; x < overlayRect.width; x++ )
            {    
                int dstIndex = ( y - offset_y ) * dstXBound + ( x + offset_x );
                int overlayIndex = y * overlayXBound + x;
                if (overlayIndex < 0 || dstIndex < 0)
                    continue;
                if (overlayIndex >= overlay.Length || dstIndex >= dst.Length)
                    break;
                
                // The overlay alpha is scaled by the global alpha and truncated to a byte.
                int oA = (byte)(overlay[overlayIndex].a * alpha);
                if (oA == 0)
                    continue;
                // tA is at least oA, which is nonzero here, so the divisions below cannot divide
                // by zero. Colours are weighted by overlay alpha only.
                int tA = (dst[dstIndex].a * (255 - oA) + oA * 255)/255;
                dst[dstIndex].r = (byte)( ( dst[dstIndex].r * (255 - oA) + overlay[overlayIndex].r * oA ) / tA );
                dst[dstIndex].g = (byte)( ( dst[dstIndex].g * (255 - oA) + overlay[overlayIndex].g * oA ) / tA );
                dst[dstIndex].b = (byte)( ( dst[dstIndex].b * (255 - oA) + overlay[overlayIndex].b * oA ) / tA );
                dst[dstIndex].a = (byte)( tA );
            }    
        }    
    }
    
    public static void Overlay( Color color, Color32[] colorMask, Rect colorMaskRect, Color32[] dst, Rect dstRect, int offset_x, int offset_y)
    {    
        float epsilon = 0.0001f;
        // The epsilon keeps a width such as 63.99999 from truncating to 63.
        int colorMaskXBound =  (int)(colorMaskRect.width + epsilon);
        int dstXBound = (int)(dstRect.width + epsilon);
        
        for( int y = 0; y < colorMaskRect.height; y++ )
        {        
            for( int x = 0; x < colorMaskRect.width; x++ )
            {    
                int dstIndex = ( y -  offset_y) * dstXBound + ( x + offset_x );
                int colorMaskIndex = y * colorMaskXBound + x;
                if (colorMaskIndex < 0 || dstIndex < 0)
                    continue;
                if (colorMaskIndex >= colorMask.Length || dstIndex >= dst.Length)
                    break;
                
                float a = colorMask[colorMaskIndex].a / 255f;
                if (a == 0)
                    continue;
                
                float r = dst[dstIndex].r / 255f;
                float g = dst[dstIndex].g / 255f;
                float b = dst[dstIndex].b / 255f;
                
                // Overlay blend per channel. Dark channels multiply, 2·d·c. Light ones screen, 1 −
                // 2(1 − d)(1 − c). For r = 0.25 and colour 0.8 the result is 0.4.
                float orr = (r < 0.5) ? 2.0f * r * color.r : 1 - 2.0f * (1 - r) * (1 - color.r);
                float org = (g < 0.5) ? 2.0f * g * color.g : 1 - 2.0f * (1 - g) * (1 - color.g);
                float orb = (b < 0.5) ? 2.0f * b * color.b : 1 - 2.0f * (1 - b) * (1 - color.b);
                if (a == 1)
                {
                    dst[dstIndex].r = (byte)(orr * 255.0f);
                    dst[dstIndex].g = (byte)(org * 255.0f);
                    dst[dstIndex].b = (byte)(orb * 255.0f);
                }
                else
                {
                    // Partial mask alpha mixes the blended and original colour. The alpha of dst
                    // is never changed.
                    dst[dstIndex].r = (byte)((orr * a + r * (1 - a)) * 255.0f);
                    dst[dstIndex].g = (byte)((org * a + g * (1 - a)) * 255.0f);
                    dst[dstIndex].b = (byte)((orb * a + b * (1 - a)) * 255.0f);
                }
            }
        }
    }
    
    /// <summary>
    /// Expects at least six hex digits with no leading '#'. "FF8000" gives (255, 128, 0, 255). The
    /// alpha is always 255.
    /// </summary>
    public static Color32 HexToColor( string hex )
    {
        byte r = byte.Parse( hex.Substring( 0, 2 ), NumberStyles.HexNumber );
        byte g = byte.Parse( hex.Substring( 2, 2 ), NumberStyles.HexNumber );
        byte b = byte.Parse( hex.Substring( 4, 2 ), NumberStyles.HexNumber );

        return new Color32( r, g, b, 255 );
    }

    public static string ColorToHex( Color32 color )
    {
        return string.Format( "{0:X2}{1:X2}{2:X2}", color.r, color.g, color.b );
    }

}
