namespace BDArmory.Modules
{
    public class ModuleWeapon : PartModule
    {
        public enum WeaponStates
        {
            Enabled,
            Disabled,
            PoweringUp
        }

        public WeaponStates weaponState = WeaponStates.Disabled;

        public string WeaponName;

        [KSPField(isPersistant = true)]
        public string shortName;

        [KSPEvent(guiActive = true, guiActiveEditor = false, guiName = "Toggle")]
        public void Toggle()
        {
            weaponState = weaponState == WeaponStates.Disabled ? WeaponStates.Enabled : WeaponStates.Disabled;
        }

        [KSPEvent(guiActive = false, guiActiveEditor = true, guiName = "#LOC_BDArmory_ShowGroupEditor")]
        public void ShowGroupEditor()
        {
            WeaponGroupWindow.ShowGUI(this);
        }
    }
}
