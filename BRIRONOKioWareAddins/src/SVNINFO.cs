namespace BRIRONO.KioWare.Addins
{
    public class SVNINFO
    {
        public const string BuildTime = "7/7/2015 1:37:05 PM";
        public const string BuildMachine = "AVM";

        /// <summary>
        /// Build stamp constants, compiled in as literals; nothing here reads them at run time.
        /// </summary>
        public const string RevisionString = "599:600M";
        public const int RevisionNumber = 600;
        public const string RevisionNumberString = "600";

    }
}
