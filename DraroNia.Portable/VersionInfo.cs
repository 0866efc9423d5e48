namespace DraroNia.Portable
{
    public static class VersionInfo
    {
#if DEBUG
        public static bool IsDebug => true;
#else
        public static bool IsDebug => false;
#endif
    }
}
