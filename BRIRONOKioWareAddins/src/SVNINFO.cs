namespace BRIRONO.KioWare.Addins
{
    public class SVNINFO
    {
        public const string BuildTime = "7/7/2015 1:37:05 PM";
        public const string BuildMachine = "AVM";

        /// <summary>
        /// Build stamp constants; KioWareAddin reads BuildTime and RevisionString by reflection.
        /// </summary>
        public const string RevisionString = "599:600M";
        public const int RevisionNumber = 600;
        public const string RevisionNumberString = "600";

    }
}
