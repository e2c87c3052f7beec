namespace IxbeRex
{
    public static class CompileTimeConstants
    {
        // Provides a way to conditionally compile parts of code marked with this check
        public static bool IsNET_472()
        {
            // Always false, so any code guarded by this check never runs in this build.
            return false;
        }
    }
}
