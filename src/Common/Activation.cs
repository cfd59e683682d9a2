namespace CleanMyPC.Common
{
    /// <summary>
    /// The product's licence. Confirming one is the licence server's work, which is not in these
    /// sources, so nothing here confirms one.
    /// </summary>
    public static class Activation
    {
        public static bool IsActivated
        {
            get { return false; }
        }

        public static bool IsTrial()
        {
            return !IsActivated;
        }
    }
}
