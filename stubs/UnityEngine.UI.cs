// Stand-in for Unity's UI package (UnityEngine.UI): the graphics, buttons, slider and layout components that the windows build.
// Nothing is drawn or laid out; a button is pressed by invoking its onClick, as Unity's event system does.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class MaskableGraphic : Graphic { }
    public sealed class Image : MaskableGraphic { public Sprite sprite; public bool preserveAspect; }

    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, disabledColor; }
    public struct Navigation { public enum Mode { None } public Mode mode; }

    public class Selectable : Behaviour
    {
        /// <summary>
        /// interactable is a plain field here. In Unity setting it also updates the selectable's
        /// visual state, and IsInteractable also checks parent CanvasGroups, which this stub lacks.
        /// </summary>
        public bool interactable = true;
        public Graphic targetGraphic;
        public Image image => targetGraphic as Image;
        public ColorBlock colors;
        public Navigation navigation;
    }
    public sealed class Button : Selectable { public readonly UnityEvent onClick = new UnityEvent(); }

    public sealed class Slider : Selectable
    {
        public enum Direction { LeftToRight }
        private float current;
        /// <summary>
        /// These are plain fields here. In Unity, changing minValue, maxValue or wholeNumbers sets
        /// the current value again, clamping or rounding it and possibly invoking onValueChanged.
        /// </summary>
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public Direction direction;
        public RectTransform handleRect;
        public readonly UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value
        {
            get => current;
            set
            {
                float next = Math.Max(minValue, Math.Min(maxValue, value));
                if (wholeNumbers) next = MathF.Round(next);
                if (next == current) return;
                // Unity also moves the handle and fill at this point. This stub only stores the
                // value and invokes the listeners.
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public sealed class ScrollRect : Behaviour
    {
        public enum MovementType { Clamped }
        public bool horizontal = true;
        public float scrollSensitivity;
        public MovementType movementType;
        public RectTransform viewport, content;
    }
    public sealed class RectMask2D : Behaviour { }
    public sealed class GraphicRaycaster : Behaviour { }
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }
}
