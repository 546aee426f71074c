namespace Plugins.CustomTitle
{
    public static class Constants
    {
        // beside the plug-in's assembly
        public const string CustomTitleCommonFileName = "CustomTitleCommonRules.txt";
        // in the plug-in's content folder
        public const string CustomTitleLocalFileName = "CustomTitleRules.txt";
    }
}
