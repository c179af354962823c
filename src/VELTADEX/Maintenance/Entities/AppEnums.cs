namespace VELTADEX.Maintenance.Entities
{
    public static class AppEnums
    {
        /// <summary>
        /// Values are the seeded status ids.
        /// </summary>
        public enum EnumInterventionState
        {
            Completed = 5
        }
    }
}
