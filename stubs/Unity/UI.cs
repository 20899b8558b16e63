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
        public bool overrideSorting;
        public Camera worldCamera;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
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
        public float fillAmount = 1f;
    }

    public class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
        public bool interactable = true;
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    [UnityEngine.RequireComponent(typeof(UnityEngine.RectTransform))]
    public class TMP_InputField : Selectable
    {
        public string text = "";
    }
}
