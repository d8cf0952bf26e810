/*
 * Drives the weapon group window through its OnGUI frames with a weapon named Funnel, checking
 * renaming, the editor input lock, and closing on the action groups screen. Each test starts with
 * EditorLogic.fetch set to a fresh editor, the window opened through the weapon's ShowGroupEditor
 * event, and the window's Start already run. Dispose destroys the window and clears fetch again.
 * Typed text and clicked buttons are set before a Frame, which runs OnGUI and then ends the frame.
 */
using System;
using System.Collections.Generic;
using BDArmory.Modules;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WeaponGroupWindowTests : IDisposable
    {
        readonly EditorLogic editor = EditorLogic.fetch = new EditorLogic();
        readonly WeaponGroupWindow window = new GameObject().AddComponent<WeaponGroupWindow>();
        readonly ModuleWeapon weapon = new GameObject().AddComponent<Part>().gameObject.AddComponent<ModuleWeapon>();
        /// <summary>
        /// Mouse coordinates count up from the bottom of the screen, so this point lies 200 from
        /// the right edge and 150 below the top.
        /// </summary>
        readonly Vector3 overWindow = new Vector3(Screen.width - 200, Screen.height - 150, 0);

        public WeaponGroupWindowTests()
        {
            weapon.shortName = weapon.WeaponName = "Funnel";
            Input.mousePosition = Vector3.zero;
            weapon.Events["ShowGroupEditor"].Invoke();
            window.gameObject.SendMessage("Start");
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(window.gameObject);
            EditorLogic.fetch = null;
        }

        void Frame()
        {
            window.gameObject.SendMessage("OnGUI");
            Time.EndFrame();
        }

        [Fact]
        public void SavingSetsBothNamesAndClosingKeepsTheOld()
        {
            GUILayout.typedText = "Group A";
            Frame();
            // The typed name shows on the weapon at once, before any Save.
            Assert.Equal("Group A", weapon.WeaponName);
            GUILayout.clickedButton = "Close";
            Frame();
            Assert.False(window.enabled);
            // Close restores both names to what they were when the window opened.
            Assert.Equal(("Funnel", "Funnel"), (weapon.WeaponName, weapon.shortName));

            weapon.Events["ShowGroupEditor"].Invoke();
            Frame();
            Assert.Equal("Funnel", weapon.WeaponName);
            GUILayout.typedText = "Group B";
            Frame();
            GUILayout.clickedButton = "Save";
            Frame();
            Assert.False(window.enabled);
            Assert.Equal(("Group B", "Group B"), (weapon.WeaponName, weapon.shortName));
        }

        [Fact]
        public void TheEditorIsLockedOnlyWhileTheCursorIsOverTheOpenWindow()
        {
            Input.mousePosition = overWindow;
            Frame();
            Assert.Contains("BD_MN_GUILock", editor.locks);
            Input.mousePosition = Vector3.zero;
            Frame();
            // Moving the cursor off the window releases the lock.
            Assert.Empty(editor.locks);
            Input.mousePosition = overWindow;
            GUILayout.clickedButton = "Close";
            Frame();
            // Closing with the cursor still over the window releases the lock as well.
            Assert.Empty(editor.locks);
        }

        [Fact]
        public void TheActionGroupsScreenClosesTheWindowAndFiresTheEditorEvents()
        {
            var fired = new List<string>();
            WeaponGroupWindow.OnActionGroupEditorOpened.Add(() => fired.Add("opened"));
            WeaponGroupWindow.OnActionGroupEditorClosed.Add(() => fired.Add("closed"));
            editor.editorScreen = EditorScreen.Actions;
            Frame();
            Assert.False(window.enabled);
            // The actions screen closes the window and fires the opened event exactly once.
            Assert.Equal(new[] { "opened" }, fired);

            // There the window stays while its part is selected, and closes once it is not.
            EditorActionGroups.Instance.selectedParts.Add(weapon.part);
            weapon.Events["ShowGroupEditor"].Invoke();
            Frame();
            Assert.True(window.enabled);
            EditorActionGroups.Instance.selectedParts.Clear();
            Frame();
            Assert.False(window.enabled);

            editor.editorScreen = EditorScreen.Parts;
            Frame();
            // Leaving the actions screen fires the closed event once.
            Assert.Equal(new[] { "opened", "closed" }, fired);
        }
    }
}
