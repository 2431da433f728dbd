/*
 * Carries a published version's title, content, name, size, file key and hash; the Revit range and
 * Windows platform are strings here, unlike NewVersionInfo's integer years.
 */
namespace TalnoRix.api.bean
{
    class SoftPublishVersionInfo
    {

        public string title { get; set; }
        public string content { get; set; }
        public string version { get; set; }
        public long fileSize { get; set; }
        public string fileKey { get; set; }
        public string fileHash { get; set; }
        
        public string lowestRevitVersion2Support { get; set; }

        public string highestRevitVersion2Support { get; set; }

        public string winPlatform2Support { get; set; }
    }
}
