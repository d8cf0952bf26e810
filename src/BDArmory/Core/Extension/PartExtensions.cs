namespace BDArmory.Core.Extension
{
    public static class PartExtensions
    {
        /// <summary>
        /// Damage is taken as heat on the part.
        /// </summary>
        public static void AddDamage(this Part part, float damage)
        {
            part.temperature += damage;
        }

        public static void Destroy(this Part part)
        {
            part.explode();
        }
    }

    public static class VectorExtensions
    {
        public static bool IsZero(this Vector3d v)
        {
            return v.x == 0 && v.y == 0 && v.z == 0;
        }
    }
}
