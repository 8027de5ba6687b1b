// Stand-in for Unity's IMGUI skin: GUISkin (a ScriptableObject holding the styles), GUISettings and the default skin.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's GUISettings holds the text-editing settings (double- and triple-click selection,
    /// cursor colour and flash speed, selection colour). This one declares none of them, so Clone
    /// copies an empty object.
    /// </summary>
    [Serializable]
    public sealed class GUISettings
    {
        internal GUISettings Clone() => (GUISettings)MemberwiseClone();
    }

    public sealed class GUISkin : ScriptableObject
    {
        /// <summary>
        /// In this stub this is only a stored value. In Unity, setting the font of the skin that is
        /// current also makes it the default font for styles that have no font of their own.
        /// </summary>
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb" };
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle { name = "horizontalscrollbarleftbutton" };
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle { name = "horizontalscrollbarrightbutton" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle { name = "verticalscrollbarupbutton" };
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle { name = "verticalscrollbardownbutton" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; private set; } = new GUISettings();

        IEnumerable<GUIStyle> BuiltIn()
        {
            yield return box; yield return label; yield return textField; yield return textArea; yield return button; yield return toggle;
            yield return window; yield return horizontalSlider; yield return horizontalSliderThumb; yield return verticalSlider;
            yield return verticalSliderThumb; yield return horizontalScrollbar; yield return horizontalScrollbarThumb;
            yield return horizontalScrollbarLeftButton; yield return horizontalScrollbarRightButton; yield return verticalScrollbar;
            yield return verticalScrollbarThumb; yield return verticalScrollbarUpButton; yield return verticalScrollbarDownButton; yield return scrollView;
        }

        public GUIStyle FindStyle(string styleName)
        {
            if (string.IsNullOrEmpty(styleName)) return null;
            foreach (GUIStyle style in BuiltIn())
                if (style != null && string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase)) return style;
            if (customStyles != null)
                foreach (GUIStyle style in customStyles)
                    if (style != null && string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase)) return style;
            return null;
        }

        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle style = FindStyle(styleName);
            if (style != null) return style;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'");
            return GUIStyle.none;
        }

        // Object.Instantiate(skin) gives an independent skin: every style is copied.
        internal override Object CloneForInstantiate()
        {
            var copy = (GUISkin)base.CloneForInstantiate();
            copy.box = Copy(box); copy.label = Copy(label); copy.textField = Copy(textField); copy.textArea = Copy(textArea);
            copy.button = Copy(button); copy.toggle = Copy(toggle); copy.window = Copy(window);
            copy.horizontalSlider = Copy(horizontalSlider); copy.horizontalSliderThumb = Copy(horizontalSliderThumb);
            copy.verticalSlider = Copy(verticalSlider); copy.verticalSliderThumb = Copy(verticalSliderThumb);
            copy.horizontalScrollbar = Copy(horizontalScrollbar); copy.horizontalScrollbarThumb = Copy(horizontalScrollbarThumb);
            copy.horizontalScrollbarLeftButton = Copy(horizontalScrollbarLeftButton); copy.horizontalScrollbarRightButton = Copy(horizontalScrollbarRightButton);
            copy.verticalScrollbar = Copy(verticalScrollbar); copy.verticalScrollbarThumb = Copy(verticalScrollbarThumb);
            copy.verticalScrollbarUpButton = Copy(verticalScrollbarUpButton); copy.verticalScrollbarDownButton = Copy(verticalScrollbarDownButton);
            copy.scrollView = Copy(scrollView);
            if (customStyles != null)
            {
                var styles = new GUIStyle[customStyles.Length];
                for (int i = 0; i < styles.Length; i++) styles[i] = Copy(customStyles[i]);
                copy.customStyles = styles;
            }
            copy.settings = settings?.Clone() ?? new GUISettings();
            return copy;
        }

        static GUIStyle Copy(GUIStyle style) => style == null ? null : new GUIStyle(style);

        // The skin GUI.skin falls back to: plain styles with Unity-like paddings and margins.
        internal static GUISkin CreateDefault()
        {
            GUISkin skin = CreateInstance<GUISkin>();
            skin.name = "GameSkin";
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            void Set(GUIStyle s, RectOffset padding, RectOffset margin, TextAnchor alignment = TextAnchor.UpperLeft)
            {
                s.padding = padding; s.margin = margin; s.alignment = alignment;
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
                s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
            }
            // Every state keeps a null background texture, and the skin keeps a null font. Unity's
            // built-in skin differs: its styles draw textured backgrounds and it carries a font of
            // its own.
            Set(skin.box, new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter);
            skin.box.border = new RectOffset(6, 6, 6, 6);
            Set(skin.label, new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2)); skin.label.wordWrap = true;
            Set(skin.button, new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.MiddleCenter);
            skin.button.border = new RectOffset(6, 6, 6, 4);
            Set(skin.toggle, new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2));
            skin.toggle.border = new RectOffset(14, 0, 14, 0);
            Set(skin.textField, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2)); skin.textField.clipping = TextClipping.Clip;
            skin.textField.border = new RectOffset(3, 3, 3, 3);
            Set(skin.textArea, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2)); skin.textArea.wordWrap = true; skin.textArea.clipping = TextClipping.Clip;
            skin.textArea.border = new RectOffset(3, 3, 3, 3);
            Set(skin.window, new RectOffset(8, 8, 20, 8), new RectOffset(0, 0, 0, 0), TextAnchor.UpperCenter);
            skin.window.border = new RectOffset(8, 8, 18, 8);
            Set(skin.horizontalSlider, new RectOffset(-1, -1, 0, 0), new RectOffset(4, 4, 4, 4)); skin.horizontalSlider.fixedHeight = 12;
            Set(skin.horizontalSliderThumb, new RectOffset(7, 7, 0, 0), new RectOffset(0, 0, 0, 0)); skin.horizontalSliderThumb.fixedHeight = 12; skin.horizontalSliderThumb.fixedWidth = 12;
            Set(skin.verticalSlider, new RectOffset(0, 0, -1, -1), new RectOffset(4, 4, 4, 4)); skin.verticalSlider.fixedWidth = 12; skin.verticalSlider.stretchWidth = false; skin.verticalSlider.stretchHeight = true;
            Set(skin.verticalSliderThumb, new RectOffset(0, 0, 7, 7), new RectOffset(0, 0, 0, 0)); skin.verticalSliderThumb.fixedWidth = 12; skin.verticalSliderThumb.fixedHeight = 12;
            Set(skin.horizontalScrollbar, new RectOffset(0, 0, 0, 0), new RectOffset(4, 4, 1, 4)); skin.horizontalScrollbar.fixedHeight = 15;
            Set(skin.horizontalScrollbarThumb, new RectOffset(6, 6, 0, 0), new RectOffset(0, 0, 0, 0)); skin.horizontalScrollbarThumb.fixedHeight = 13;
            Set(skin.horizontalScrollbarLeftButton, new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0));
            Set(skin.horizontalScrollbarRightButton, new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0));
            Set(skin.verticalScrollbar, new RectOffset(0, 0, 0, 0), new RectOffset(1, 4, 4, 4)); skin.verticalScrollbar.fixedWidth = 15; skin.verticalScrollbar.stretchWidth = false; skin.verticalScrollbar.stretchHeight = true;
            Set(skin.verticalScrollbarThumb, new RectOffset(0, 0, 6, 6), new RectOffset(0, 0, 0, 0)); skin.verticalScrollbarThumb.fixedWidth = 13; skin.verticalScrollbarThumb.stretchWidth = false;
            Set(skin.verticalScrollbarUpButton, new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0));
            Set(skin.verticalScrollbarDownButton, new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0));
            Set(skin.scrollView, new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0));
            return skin;
        }
    }
}
