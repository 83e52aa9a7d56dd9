namespace PetSpawnLocation
{
    internal static class PetLocationPolicy
    {
        /// <summary>The location a pet with the default spawn goes to: beside its bowl, wherever that bowl stands.</summary>
        public static string ResolveDefaultOutdoorLocation(string configuredLocation, int x, int y, string bowlLocationName, string petHomeLocationName)
        {
            if (configuredLocation != "Farm" || x != 0 || y != 0)
                return configuredLocation;
            if (!string.IsNullOrEmpty(bowlLocationName))
                return bowlLocationName;
            return string.IsNullOrEmpty(petHomeLocationName) ? configuredLocation : petHomeLocationName;
        }
    }
}
