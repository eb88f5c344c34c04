/*
 * Supplies extra screen margins on devices where Platform.isIphoneX is true, and applies them to a
 * widget's anchors on Awake. The values are built once into a lazily created shared instance. On
 * other devices, exist stays false and every value is zero.
 */
using UnityEngine;

[RequireComponent(typeof(UIWidget))]
public class DeviceSpecificMargin : MonoBehaviour
{
    public class Margins
    {
        public bool exist { get; private set; }
        public int left { get; private set; }
        public int right { get; private set; }
        public int top { get; private set; }
        public int bottom { get; private set; }
        public float extraFieldOfView { get; private set; }

        public Margins()
        {
            if (Platform.isIphoneX)
            {
                left = 54;
                right = 54;
                bottom = 34;
                extraFieldOfView = 1f;
                exist = true;
            }
        }
    }

    /// <summary>
    /// Built on first access to margins and shared by every user of this class.
    /// </summary>
    private static Margins m_margins;
    public static Margins margins {
        get
        {
            if (m_margins == null)
            {
                m_margins = new Margins();
            }
            return m_margins;
        }
    }

    private void Awake()
    {
        UIWidget sprite = GetComponent<UIWidget>();
        if (margins.exist)
        {
            // m_margins is already set by the margins access in the condition above.
            sprite.leftAnchor.absolute = m_margins.left;
            // The right anchor is negated so the margin pulls the edge inward, for example to -54.
            sprite.rightAnchor.absolute = -m_margins.right;
            sprite.bottomAnchor.absolute = m_margins.bottom;
        }
    }
}
