namespace CleanMyPC.Common
{
    /// <summary>
    /// Names of the service and of the programs it starts or ends.
    /// </summary>
    public static class ProgramNames
    {
        public const string ReminderSystemServiceNameNT = "CleanMyPCService";
        public const string ReminderSystemServiceName = "CleanMyPCService";
        public const string ReminderSystemProcessName = "ReminderSystem";
        public const string ReminderSystemProcessNameNT = "ReminderSystemNT";
        public const string SecureEraseDropAgentProcessName = "SecureEraseDropAgent";
    }
}
