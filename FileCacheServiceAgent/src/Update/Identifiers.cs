/*
 * Defines four fixed cached shared components and gathers them into one array for shared lookup.
 * Each component pairs an identifier string, a readable name, a component name and the relative
 * path of its details JSON file.
 */
using FileCacheServiceAgent.Update.Objects;

namespace FileCacheServiceAgent.Update
{
    public static class Identifiers
    {
        /// <summary>
        /// Each details path is relative, sits under /PatchManagement, and is named after its
        /// component with a _details.json suffix.
        /// </summary>
        public static readonly CachedSharedComponent CymeviaConfiguration = new CachedSharedComponent(
            componentId:"4E91ABA2-C0AC-411F-818C-F244403D3DA7",
            friendlyName:"Repository file containing CYMEVIA Global Config",
            componentName:"CymeviaConfiguration",
            relativeDetailsPath:"/PatchManagement/CymeviaConfiguration_details.json");

        public static readonly CachedSharedComponent PatchDailyMetadata = new CachedSharedComponent(
            componentId:"037EFB12-0EAF-4EAD-BEA6-580240FD6CAE",
            friendlyName:"Daily metadata for patching",
            componentName:"PatchDailyMetadata",
            relativeDetailsPath:"/PatchManagement/DailyMetadata_details.json");

        public static readonly CachedSharedComponent PatchMonthlyMetadata = new CachedSharedComponent(
            componentId:"5B270229-985E-43BC-867F-B923C7421A31",
            friendlyName:"Monthly metadata for patching",
            componentName:"PatchMonthlyMetadata",
            relativeDetailsPath:"/PatchManagement/MonthlyMetadata_details.json");

        public static readonly CachedSharedComponent PatchSemiAnnualMetadata = new CachedSharedComponent(
            componentId:"32D1FA26-FEA0-45E5-80FD-0887ECF49F99",
            friendlyName:"Semi-Annual metadata for patching",
            componentName:"PatchSemiAnnualMetadata",
            relativeDetailsPath:"/PatchManagement/SemiAnnualMetadata_details.json");

        /// <summary>
        /// Static fields initialize in textual order, so this array must stay below the four
        /// fields. If it were declared above them, it would hold null entries.
        /// </summary>
        public static readonly CachedSharedComponent[] Components =
        {
            CymeviaConfiguration,
            PatchDailyMetadata,
            PatchMonthlyMetadata,
            PatchSemiAnnualMetadata,
        };
    }
}
