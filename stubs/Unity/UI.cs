// Stand-in for Unity's UI (UnityEngine.UI, Canvas, CanvasGroup) and TextMeshPro (the engine can't be had
// here): value holders. A Graphic, Canvas or input field requires a RectTransform, so adding one
// swaps the GameObject's plain Transform for a RectTransform in place (children and local values kept).

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Selectable : UnityEngine.EventSystems.UIBehaviour { }
}

namespace TMPro
{
    using UnityEngine.UI;

    [UnityEngine.RequireComponent(typeof(UnityEngine.RectTransform))]
    public class TMP_InputField : Selectable
    {
        public string text = "";
    }
}
