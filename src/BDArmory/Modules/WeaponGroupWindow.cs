/*
 * An editor-only Unity component that shows one small window for renaming a ModuleWeapon's group
 * name. ShowGUI binds a weapon module and fills the text buffer from its shortName, and enabling
 * the component is what makes Unity call OnGUI. OnGUI draws the window and locks editor input
 * while the mouse is over it. HideGUI puts WeaponName back to shortName, drops the module and
 * releases the lock. A coroutine started in Start watches the editor screen and hides the window
 * when the action group screen opens or closes, or when the bound part is no longer selected
 * there.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;
using System.Linq;

namespace BDArmory.Modules
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class WeaponGroupWindow : MonoBehaviour
    {
        /// <summary>
        /// Fired by the coroutine on each switch into the action group screen, right after the
        /// window is hidden; the Closed event below is fired likewise on each switch out.
        /// </summary>
        internal static EventVoid OnActionGroupEditorOpened = new EventVoid("OnActionGroupEditorOpened");
        internal static EventVoid OnActionGroupEditorClosed = new EventVoid("OnActionGroupEditorClosed");

        /// <summary>
        /// Built once by InitializeStyles and shared by every instance: white text while the name
        /// matches the saved one, yellow once it has been edited.
        /// </summary>
        static GUIStyle unchanged, changed, greyed, overfull;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; while it is null, ShowGUI leaves the window alone
        /// and HideGUI only releases the editor lock.
        /// </summary>
        static WeaponGroupWindow instance;
        /// <summary>
        /// Holds the screen state from the coroutine's previous frame, so entering and leaving the
        /// action group screen are each handled once, as a transition.
        /// </summary>
        bool ActionGroupMode;

        ModuleWeapon WPNmodule;
        Vector2 scrollPos;

        [System.NonSerialized]
        [KSPField(isPersistant = false, guiActiveEditor = true, guiActive = false, guiName = "#LOC_BDArmory_ShowGroupEditor"), UI_Toggle(enabledText = "#LOC_BDArmory_ShowGroupEditor_enabledText", disabledText = "#LOC_BDArmory_ShowGroupEditor_disabledText")]
        public bool showRFGUI = false;

        bool styleSetup;

        /// <summary>
        /// Restoring WeaponName from shortName discards any edit that GUIWindow showed live but did
        /// not save; after Save, shortName already holds the new text, so the name is kept.
        /// </summary>
        public static void HideGUI()
        {
            if ((instance != null ) && (instance.WPNmodule != null))
            {
                instance.WPNmodule.WeaponName = instance.WPNmodule.shortName;
                instance.WPNmodule = null;
                instance.UpdateGUIState();
            }
            var editor = EditorLogic.fetch;
            if (editor != null) editor.Unlock("BD_MN_GUILock");
        }

        public static void ShowGUI(ModuleWeapon WPNmodule)
        {
            if (instance != null)
            {
                instance.WPNmodule = WPNmodule;
                instance.txtName = WPNmodule.shortName;
                instance.UpdateGUIState();
            }
        }

        /// <summary>
        /// Unity calls OnGUI only while the component is enabled, so a disabled window can no
        /// longer release its own lock; that is why the lock is dropped here.
        /// </summary>
        void UpdateGUIState()
        {
            enabled = WPNmodule != null;
            var editor = EditorLogic.fetch;
            if (enabled == false && editor != null) editor.Unlock("BD_MN_GUILock"); //Safety stuff.
        }

        //Check whether we should hide the GUI in the action group editor when another part is selected.
        IEnumerator<YieldInstruction> CheckActionGroupEditor()
        {
            //Wait until we've created an editor.
            while (EditorLogic.fetch == null)
            {
                yield return null;
            }
            // Captured once, while the loop condition re-reads EditorLogic.fetch every frame, so
            // the coroutine ends when the editor goes away.
            var editor = EditorLogic.fetch;

            //While we're in the editor.
            while (EditorLogic.fetch != null)
            {
                if (editor.editorScreen == EditorScreen.Actions) //We're in the action groups editor.
                {
                    if (!ActionGroupMode) //We've just switched to it.
                    {
                        HideGUI();
                        OnActionGroupEditorOpened.Fire();
                    }
                    var age = KSP.UI.Screens.EditorActionGroups.Instance;
                    // The implicit Unity bool check is false for a null or destroyed module, so
                    // the selection lookup runs only when a weapon is bound.
                    if (WPNmodule && !age.GetSelectedParts().Contains(WPNmodule.part))
                    {
                        HideGUI();
                    }
                    ActionGroupMode = true;
                }
                else
                {
                    if (ActionGroupMode) //We've just switched away from it.
                    {
                        HideGUI();
                        OnActionGroupEditorClosed.Fire();
                    }
                    ActionGroupMode = false;
                }
                yield return null;
            }
        }

        /// <summary>
        /// A zero width means the window has not been placed yet; OnGUI places it on its first
        /// draw.
        /// </summary>
        Rect guiWindowRect = new Rect(0,0,0,0);

        [KSPField]
        public int offsetGUIPos = -1;

        void Awake()
        {
            // Stays hidden until ShowGUI binds a module.
            enabled = false;
            instance = this;
        }

        void Start()
        {
            StartCoroutine(CheckActionGroupEditor());
        }

        private string txtName = string.Empty;

        void OnDestroy()
        {
            instance = null;
        }


        static void InitializeStyles()
        {
            // All four styles are created together, so checking one of them is enough; because
            // they are static, later instances reuse them.
            if (unchanged == null)
            {
                if (GUI.skin == null)
                {
                    unchanged = new GUIStyle();
                    changed = new GUIStyle();
                    greyed = new GUIStyle();
                    overfull = new GUIStyle();
                }
                else
                {
                    unchanged = new GUIStyle(GUI.skin.textField);
                    changed = new GUIStyle(GUI.skin.textField);
                    greyed = new GUIStyle(GUI.skin.textField);
                    overfull = new GUIStyle(GUI.skin.label);
                }
                unchanged.normal.textColor = Color.white;
                unchanged.active.textColor = Color.white;
                unchanged.focused.textColor = Color.white;
                unchanged.hover.textColor = Color.white;

                changed.normal.textColor = Color.yellow;
                changed.active.textColor = Color.yellow;
                changed.focused.textColor = Color.yellow;
                changed.hover.textColor = Color.yellow;

                greyed.normal.textColor = Color.gray;

                overfull.normal.textColor = Color.red;
            }
        }

        static Vector3 mousePos = Vector3.zero;

        void OnGUI()
        {
            if (!styleSetup)
            {
                InitializeStyles();
                styleSetup = true;
            }
            // Placed on its first draw: at offsetGUIPos from the left, or by the right edge while it is -1.
            if (guiWindowRect.width == 0)
            {
                // With offsetGUIPos at -1 on a 1920-pixel-wide screen, x is 1662, so the 250-wide
                // window ends 8 pixels from the right edge.
                guiWindowRect = new Rect(offsetGUIPos < 0 ? Screen.width - 258 : offsetGUIPos, 100, 250, 120);
            }
            // The mouse is read bottom-up, the window is placed top-down.
            mousePos = Input.mousePosition;
            mousePos.y = Screen.height - mousePos.y;
            // While the cursor is over the window, the named lock keeps clicks from reaching the
            // editor.
            if (guiWindowRect.Contains(mousePos))
            {
                EditorLogic.fetch.Lock(false, false, false, "BD_MN_GUILock");
            }
            else
            {
                EditorLogic.fetch.Unlock("BD_MN_GUILock");
            }
            // Assigning the returned rect back keeps any drag the user made; the instance ID
            // serves as the window ID.
            guiWindowRect = GUILayout.Window(GetInstanceID(), guiWindowRect, GUIWindow, "Weapon Group");
        }

        void GUIWindow(int windowID)
        {
            scrollPos = GUILayout.BeginScrollView(scrollPos);
            txtName = GUILayout.TextField(txtName, txtName == WPNmodule.shortName ? unchanged : changed);
            // Written every frame, so the weapon shows the edited name at once; HideGUI reverts it
            // unless Save first copied it to shortName.
            WPNmodule.WeaponName = txtName;
            GUILayout.EndScrollView();
            if (GUILayout.Button("Save"))
            {
                WPNmodule.shortName = txtName;
                HideGUI();
            }
            else if (GUILayout.Button("Close"))
            {
                HideGUI();
            }
        }
    }
}
