namespace BDArmory.Core
{
    public class BDArmorySettings
    {
        public static bool INSTAKILL = false;
    }
}
