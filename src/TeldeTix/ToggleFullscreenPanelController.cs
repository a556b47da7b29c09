/*
 * Keeps the app window's fullscreen state, a saved "Fullscreen" PlayerPrefs flag (1 or 0) and an
 * optional UI toggle in step. A double-click on the panel, Alt+Enter in Update, or ShowFullscreen
 * and ToggleFullscreen flip the state by asking the AppWindowController singleton to change it and
 * then saving the flag. Start subscribes to the controller's state-change event, whose handler
 * rewrites the flag from the actual state, and then restores the saved state; OnDestroy
 * unsubscribes. The static CanToggleFullscreen lets other code switch double-click toggling off on
 * the scene's instance.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace TeldeTix
{
    public class ToggleFullscreenPanelController : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        private Toggle toggle;

        /// <summary>
        /// Searches the scene with FindObjectOfType on every access; with no instance, reading
        /// gives false and writing does nothing.
        /// </summary>
        public static bool CanToggleFullscreen {
            get {
                ToggleFullscreenPanelController sceneUserControlledElement =
                    FindObjectOfType<ToggleFullscreenPanelController>();
                return (sceneUserControlledElement != null) &&
                    sceneUserControlledElement.canToggleFullscreen;
            }
            set {
                ToggleFullscreenPanelController sceneUserControlledElement =
                    FindObjectOfType<ToggleFullscreenPanelController>();
                if (sceneUserControlledElement != null) {
                    sceneUserControlledElement.canToggleFullscreen = value;
                }
            }
        }

        private bool canToggleFullscreen = true;

        /// <summary>
        /// Only the double-click path checks this flag; Alt+Enter and the public methods toggle
        /// regardless of it.
        /// </summary>
        private void ShouldIgnoreDoubleClick(ref bool result, PointerEventData eventData)
        {
            result = !canToggleFullscreen;
        }

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            // Only a click count of exactly 2 acts, so single and triple clicks do nothing.
            if (eventData.clickCount==2) {
                bool shouldIgnoreDoubleClick = false;
                ShouldIgnoreDoubleClick(ref shouldIgnoreDoubleClick, eventData);
                if (shouldIgnoreDoubleClick) {
                    return;
                }

                // The direction comes from the saved flag, not from the window's current state.
                if (0 != PlayerPrefs.GetInt("Fullscreen", 0)) {
                    OnUserChoseToExitFullscreen();
                    // A missing toggle is skipped; the window change has already been requested
                    // either way.
                    if (toggle != null) {
                        toggle.isOn = false;
                    }
                } else {
                    OnUserChoseToGoFullscreen();
                    if (toggle != null) {
                        toggle.isOn = true;
                    }
                }
            }
        }

        private void GoFullscreen()
        {
            // Requests fullscreen only when the state is neither Complete nor
            // InTransitionToComplete.
            if ((Singleton<AppWindowController>.Instance.FullscreenCurrentState!=
                     AppWindowController.FullscreenState.Complete) &&
                    (Singleton<AppWindowController>.Instance.FullscreenCurrentState!=
                     AppWindowController.FullscreenState.InTransitionToComplete)) {
                Singleton<AppWindowController>.Instance.ShowWindowFullscreen();
            }
        }

        private void ExitFullscreen()
        {
            // Requests the exit only when the state is neither None nor InTransitionToNone.
            if ((Singleton<AppWindowController>.Instance.FullscreenCurrentState!=
                     AppWindowController.FullscreenState.None) &&
                    (Singleton<AppWindowController>.Instance.FullscreenCurrentState!=
                     AppWindowController.FullscreenState.InTransitionToNone)) {
                Singleton<AppWindowController>.Instance.WindowExitFullscreen();
            }
        }

        private void OnUserChoseToGoFullscreen()
        {
            GoFullscreen();
            // The flag is saved immediately; OnFullScreenStateChanged may later overwrite it with
            // the state the window actually reaches.
            PlayerPrefs.SetInt("Fullscreen", 1);
            PlayerPrefs.Save();
        }

        private void OnUserChoseToExitFullscreen()
        {
            ExitFullscreen();
            PlayerPrefs.SetInt("Fullscreen", 0);
            PlayerPrefs.Save();
        }

        public void ShowFullscreen(bool show)
        {
            if (show) {
                OnUserChoseToGoFullscreen();
            } else {
                OnUserChoseToExitFullscreen();
            }
        }

        public void ToggleFullscreen()
        {
            // A saved 0 means not fullscreen, so this asks for fullscreen; any other value asks to
            // leave it.
            ShowFullscreen(0 == PlayerPrefs.GetInt("Fullscreen", 0));
        }

        public bool IsFullscreen()
        {
            return 0 != PlayerPrefs.GetInt("Fullscreen", 0);
        }

        private void Start()
        {
            // The handler keeps the saved flag matching the window's real state for as long as
            // this component lives.
            Singleton<AppWindowController>.Instance.FullscreenStateChanged += OnFullScreenStateChanged;

            bool isFullscreen = 0 != PlayerPrefs.GetInt("Fullscreen", 0);

            // With a toggle, only its isOn is set here; without one, the saved state is applied to
            // the window directly.
            if ((toggle != null)) {
                toggle.isOn = isFullscreen;
            } else {
                if (isFullscreen) {
                    GoFullscreen();
                } else {
                    ExitFullscreen();
                }
            }
        }

        private void OnFullScreenStateChanged()
        {
            AppWindowController.FullscreenState fullscreenState =
                Singleton<AppWindowController>.Instance.FullscreenCurrentState;
            // A transition toward fullscreen already counts as fullscreen, so the flag flips as
            // soon as the change starts.
            if ((fullscreenState==AppWindowController.FullscreenState.InTransitionToComplete) ||
                    (fullscreenState==AppWindowController.FullscreenState.Complete)) {
                PlayerPrefs.SetInt("Fullscreen", 1);
            } else {
                PlayerPrefs.SetInt("Fullscreen", 0);
            }
            PlayerPrefs.Save();
        }

        private void OnDestroy()
        {
            // Skips the unsubscribe when the singleton no longer exists.
            if (Singleton<AppWindowController>.IsAlive) {
                Singleton<AppWindowController>.Instance.FullscreenStateChanged -= OnFullScreenStateChanged;
            }
        }

        private void Update()
        {
            bool toggled = false;
            Event currentEvent = Event.current;
            // Event.current is often null inside Update, so the keyboard is polled directly.
            if (global::UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || global::UnityEngine.Input.GetKeyDown(KeyCode.Return)) {
                // Either Alt key together with Return or keypad Enter triggers one toggle per
                // press, since GetKeyDown is true only in the frame the key goes down.
                if (global::UnityEngine.Input.GetKey(KeyCode.LeftAlt) || global::UnityEngine.Input.GetKey(KeyCode.RightAlt)) {
                    toggled = true;
                    // Consumes the event, when one is current, so nothing else acts on the same Alt+Enter.
                    if (currentEvent != null) {
                        currentEvent.Use();
                    }
                }
            }

            if (toggled) {
                ToggleFullscreen();
            }
        }
    }
}
