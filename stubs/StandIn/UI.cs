// Stand-in for UnityEngine.UI (UGUI) and TextMeshPro: components that keep what they would draw.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new(1, 1, 1);
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Button : Behaviour
    {
        public Graphic targetGraphic;
        public ButtonClickedEvent onClick = new();

        internal override Component CloneFor(GameObject go)
        {
            var b = (Button)base.CloneFor(go);
            b.onClick = new ButtonClickedEvent();
            return b;
        }

        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new();
            /// <summary>
            /// Only AddListener exists here. Unity's click event is a UnityEvent that also has
            /// public RemoveListener, RemoveAllListeners and Invoke.
            /// </summary>
            public void AddListener(Action call) => _listeners.Add(call);
            internal void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
        }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
    }

    public class TMP_InputField : Behaviour
    {
        public string text = "";
    }
}
