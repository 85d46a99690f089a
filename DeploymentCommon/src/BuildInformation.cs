namespace DeploymentCommon
{
    /// <summary>
    /// Identifies one build of the product, for build-specific cache file names.
    /// </summary>
    public class BuildInformation
    {
        public static string ProductIdentifier { get; set; }

        public string BuildIdentifier { get; set; }

        public int PatchLevel { get; set; }
    }
}
