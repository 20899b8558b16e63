using UnityEngine;
using UnityEngine.UI;

namespace LethalZero.UI
{
    /// <summary>
    /// The black screen of Return by Death: a full-screen image over everything, faded in as the
    /// rewind begins and out once the day is back. The world's sound goes down and comes back
    /// with it.
    /// </summary>
    internal sealed class ReturnByDeathOverlay : MonoBehaviour
    {
        private const float FadeSeconds = 1.5f;

        private static ReturnByDeathOverlay instance;

        private Image black;
        private float alpha;
        private float target;

        /// <summary>How far the screen is black, 0 to 1.</summary>
        internal float Alpha => alpha;

        /// <summary>How long the host's departure waits for the screen to be black.</summary>
        internal static float SecondsToBlack => FadeSeconds;

        /// <summary>The one overlay, made on first use and kept across scenes.</summary>
        internal static ReturnByDeathOverlay Get()
        {
            if (instance != null) return instance;

            GameObject root = new GameObject("LethalZero.ReturnByDeathOverlay");
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the game's own HUD and menus.
            canvas.sortingOrder = short.MaxValue;

            GameObject screen = new GameObject("Black", typeof(RectTransform));
            screen.transform.SetParent(root.transform, false);
            Image image = screen.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            // Clicks pass through to the menus beneath.
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            instance = root.AddComponent<ReturnByDeathOverlay>();
            instance.black = image;
            return instance;
        }

        /// <summary>Clears the screen at once and gives the world's sound back.</summary>
        internal static void HideImmediate()
        {
            if (instance != null)
            {
                instance.target = 0f;
                instance.Show(0f);
            }
            WorldAudio.Restore();
        }

        /// <summary>The host hears the death: it is theirs.</summary>
        internal void BeginRewind(bool isServer)
        {
            target = 1f;
            if (isServer) ReturnByDeathAudio.PlayDeath();
        }

        /// <summary>Black at once, when the ship leaves before the fade is done.</summary>
        internal void SnapToBlack()
        {
            target = 1f;
            Show(1f);
        }

        internal void EndRewind(bool withSounds)
        {
            target = 0f;
            if (withSounds) ReturnByDeathAudio.PlayReturn();
        }

        private void Update()
        {
            if (alpha == target) return;
            // Unscaled, so a time stop or a paused game cannot hold the screen black.
            Show(Mathf.MoveTowards(alpha, target, Time.unscaledDeltaTime / FadeSeconds));
        }

        private void Show(float level)
        {
            alpha = level;
            if (black != null) black.color = new Color(0f, 0f, 0f, alpha);
            if (alpha > 0f) WorldAudio.Set(1f - alpha);
            else WorldAudio.Restore();
        }
    }
}
