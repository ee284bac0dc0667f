namespace TelnoLio.Timing
{
    public static class TimeDomainIds
    {
        /// <summary>A domain owned by one project: Project("pob", "enemy") is "pob/enemy".</summary>
        public static TimeDomainId Project(string project, string domain)
        {
            return new TimeDomainId($"{project?.Trim().ToLowerInvariant()}/{domain?.Trim().ToLowerInvariant()}");
        }
    }
}
