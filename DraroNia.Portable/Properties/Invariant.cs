namespace DraroNia.Portable.Properties
{
    /// <summary>
    /// Strings that are never translated.
    /// </summary>
    public static class Invariant
    {
        public const string DraroNia = "DraroNia";

        // USB vendor and product id of the 884's serial function, as the registry names them
        // (VID_xxxx&PID_xxxx). They are not in the sources: these are placeholders to be replaced
        // with the tool's real ids.
        public const string VID = "0000";
        public const string PID = "0000";
    }
}
